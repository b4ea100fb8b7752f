namespace Models.Dto
{
    /// <summary>
    /// An EC2 instance as the information API returns it: the synced instance's fields and its
    /// tags, without the schedule and instance type it links to.
    /// </summary>
    public class Ec2InstanceDto
    {
        public int Id { get; set; }
        public string InstanceId { get; set; }
        public string Name { get; set; }
        public string ComputerName { get; set; }
        public string RequiredComputerName { get; set; }
        public string InstanceType { get; set; }
        public string State { get; set; }
        public string BootMode { get; set; }
        public string Platform { get; set; }
        public string Architecture { get; set; }
        public string AvailabilityZone { get; set; }
        public string PrivateIpAddress { get; set; }
        public string PublicIpAddress { get; set; }
        public string KeyName { get; set; }
        public string MonitoringState { get; set; }
        public DateTime LaunchTime { get; set; }
        public string Account { get; set; }
        public string Region { get; set; }
        public List<Ec2TagDto> Ec2Tags { get; set; }
    }

    /// <summary>One tag of an EC2 instance in the information API's answer.</summary>
    public class Ec2TagDto
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
