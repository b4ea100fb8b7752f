/*
 * Input to usage type resolution: a region, a bundle type, and root and user volume sizes.
 */
namespace Models.Dto
{

    public class WorkSpaceHardwareUsageTypeResolverRequest
    {
        public string? Region { get; set; }
        public string? BundleType { get; set; }
        public int RootVolume { get; set; }
        public int UserVolume { get; set; }
    }
}
