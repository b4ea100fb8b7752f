/*
 * Holds one account id and its package rows; the list starts empty.
 */
namespace Models.Dto
{
    public class PostProvisioningPackageIndexVm
    {
        public string AccountId { get; set; }

        public List<PostProvisioningPackageListItemVm> Packages { get; set; } = new();
    }
}
