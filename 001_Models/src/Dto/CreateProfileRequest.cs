namespace Models.Dto
{
    /// <summary>
    /// A new post-provisioning profile. PackageIds are installed in the order given.
    /// </summary>
    public class CreateProfileRequest
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public List<Guid> PackageIds { get; set; }
    }
}
