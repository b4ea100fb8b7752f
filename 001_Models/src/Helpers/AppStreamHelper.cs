using Microsoft.AspNetCore.Mvc.Rendering;

namespace Models.Helpers
{
    /// <summary>
    /// Lists for the AppStream (WorkSpaces Applications) pages.
    /// </summary>
    public static class AppStreamHelper
    {
        /// <summary>
        /// The instance types a fleet can be given when it is updated, as AWS lists them for
        /// UpdateFleet; value and text are both the instance type's name.
        /// </summary>
        private static readonly string[] InstanceTypes =
        {
            "stream.standard.small", "stream.standard.medium", "stream.standard.large",
            "stream.standard.xlarge", "stream.standard.2xlarge",
            "stream.compute.large", "stream.compute.xlarge", "stream.compute.2xlarge",
            "stream.compute.4xlarge", "stream.compute.8xlarge",
            "stream.memory.large", "stream.memory.xlarge", "stream.memory.2xlarge",
            "stream.memory.4xlarge", "stream.memory.8xlarge",
            "stream.memory.z1d.large", "stream.memory.z1d.xlarge", "stream.memory.z1d.2xlarge",
            "stream.memory.z1d.3xlarge", "stream.memory.z1d.6xlarge", "stream.memory.z1d.12xlarge",
            "stream.graphics-design.large", "stream.graphics-design.xlarge",
            "stream.graphics-design.2xlarge", "stream.graphics-design.4xlarge",
            "stream.graphics-desktop.2xlarge",
            "stream.graphics.g4dn.xlarge", "stream.graphics.g4dn.2xlarge", "stream.graphics.g4dn.4xlarge",
            "stream.graphics.g4dn.8xlarge", "stream.graphics.g4dn.12xlarge", "stream.graphics.g4dn.16xlarge",
            "stream.graphics-pro.4xlarge", "stream.graphics-pro.8xlarge", "stream.graphics-pro.16xlarge",
        };

        public static List<SelectListItem> GetInstanceTypes() =>
            InstanceTypes.Select(t => new SelectListItem { Value = t, Text = t }).ToList();
    }
}
