/*
 * Lists profile rows under one managed instance id; the list starts empty.
 */
namespace Models.Dto
{
    public class PostProvisioningProfileListDto
    {
        public string ManagedInstanceId { get; set; } = default!;
        public List<PostProvisioningProfileListItemDto> Profiles { get; set; } = new();
    }
}
