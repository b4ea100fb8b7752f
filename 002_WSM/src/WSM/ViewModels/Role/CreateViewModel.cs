
/*
 * Wraps the role posted by the create-role form.
 */
namespace WSM.ViewModels.Role;

public class CreateViewModel
{
    public WsmRole Role { get; set; }
}
