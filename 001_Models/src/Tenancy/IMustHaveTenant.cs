namespace Models.Tenancy
{
    /// <summary>
    /// An entity that belongs to one tenant, named by TenantId.
    /// </summary>
    public interface IMustHaveTenant
    {
        string TenantId { get; set; }
    }
}
