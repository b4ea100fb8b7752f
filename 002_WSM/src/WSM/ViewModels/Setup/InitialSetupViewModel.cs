/*
 * Carries the AWS secret key name and the OldVersionConfigExists flag for initial setup.
 */
namespace WSM.ViewModels.Setup;

public class InitialSetupViewModel
{
    public string AwsSecretKeyName { get; set; }

    public bool OldVersionConfigExists { get; set; }
}
