using Amazon.EC2.Model;

namespace WSM.ViewModels.Ec2;

/// <summary>
/// An EC2 instance's tags and the form for adding one (NewKey, NewValue).
/// </summary>
public class ManageEc2TagsViewModel
{
    public string InstanceId { get; set; }

    public List<Tag> Tags { get; set; }

    public string NewKey { get; set; }

    public string NewValue { get; set; }
}
