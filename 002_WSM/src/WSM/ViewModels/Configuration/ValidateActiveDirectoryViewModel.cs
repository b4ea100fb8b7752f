/*
 * Carries the SetupError list found by the Active Directory check.
 */
using Models.Dto;

namespace WSM.ViewModels.Configuration
{
    public class ValidateActiveDirectoryViewModel
    {
        public List<SetupError> SetupErrors { get; set; }
    }
}
