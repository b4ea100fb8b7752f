
/*
 * Wraps the Active Directory group posted by the create form.
 */
namespace WSM.ViewModels.Role;

public class CreateAdGroupViewModel
{
    public ActiveDirectoryGroup ActiveDirectoryGroup { get; set; }
}
