/*
 * Inherits all members from SetupConfiguration and adds none.
 */
using Models.Setup;

namespace WSM.ViewModels.Setup;

public class ConfigurationViewModel : SetupConfiguration
{
}
