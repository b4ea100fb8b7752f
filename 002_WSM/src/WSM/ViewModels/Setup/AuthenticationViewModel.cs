/*
 * Inherits all members from SetupAdministrator and adds none.
 */
using Models.Setup;

namespace WSM.ViewModels.Setup;

public class AuthenticationViewModel : SetupAdministrator
{
}
