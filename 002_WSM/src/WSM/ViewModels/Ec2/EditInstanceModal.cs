using Models;

namespace WSM.ViewModels.Ec2;

/// <summary>
/// The edit dialog of one EC2 instance: the instance, the instance types it may change to, and
/// the type chosen (the instance's own type at first).
/// </summary>
public class EditInstanceModal
{
    public Ec2Instance Instance { get; set; }

    public List<Ec2InstanceType> InstanceTypes { get; set; }

    public string SelectedInstanceType { get; set; }
}
