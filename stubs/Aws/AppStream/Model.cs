// Replacement for AWSSDK.AppStream (not served here): the model types the code uses.
namespace Amazon.AppStream.Model
{
    public class Fleet
    {
        public string Arn { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string InstanceType { get; set; }
        public string FleetType { get; set; }
        public string State { get; set; }
        public string ImageName { get; set; }
    }

    public class Stack
    {
        public string Arn { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}
