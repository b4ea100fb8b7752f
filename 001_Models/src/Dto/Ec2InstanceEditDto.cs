namespace Models.Dto
{
    /// <summary>
    /// The instance type chosen for an EC2 instance.
    /// </summary>
    public class Ec2InstanceEditDto
    {
        public string InstanceId { get; set; }
        public string SelectedInstanceType { get; set; }
    }
}
