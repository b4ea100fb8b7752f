using Models.Dto;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The auto-provision profiles, with one error message per profile whose directory no longer
    /// exists.
    /// </summary>
    public class AutoProvisionViewModel
    {
        public List<AutoProvisionProfileDto> Profiles { get; set; }
        public List<string> Errors { get; set; }
    }
}
