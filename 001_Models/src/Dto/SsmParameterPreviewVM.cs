/*
 * A document name with a fixed default, plus the parameter map.
 */
namespace Models.Dto
{
    public class SsmParameterPreviewVm
    {
        public string DocumentName { get; set; } = "WSM-InstallApp-FromS3";

        public Dictionary<string, string> Parameters { get; set; } = new();
    }
}
