using Microsoft.AspNetCore.Mvc.Rendering;

namespace Models.Dto
{
    /// <summary>
    /// The create-bundle form: the bundle's name, description, image (Image key), compute type and
    /// volume sizes in GiB, with the accounts, images and compute types it chooses from.
    /// </summary>
    public class CreateBundleDto
    {
        public string AwsAccountId { get; set; }

        public string BundleName { get; set; }

        public string BundleDescription { get; set; }

        public int? ImageId { get; set; }

        public string ComputeTypeName { get; set; }

        public int RootVolumeSizeGiB { get; set; }

        public int UserVolumeSizeGiB { get; set; }

        public List<SelectListItem> AwsAccounts { get; set; }

        public List<SelectListItem> Images { get; set; }

        public List<SelectListItem> ComputeTypes { get; set; }
    }
}
