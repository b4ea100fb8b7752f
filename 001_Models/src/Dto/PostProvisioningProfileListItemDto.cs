/*
 * One profile row for a list: enabled flag, package count and last update time.
 */
namespace Models.Dto
{
    public class PostProvisioningProfileListItemDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = default!;
        public bool IsEnabled { get; set; }
        public int PackageCount { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
