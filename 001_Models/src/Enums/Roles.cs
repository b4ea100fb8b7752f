namespace Models.Enums
{
    /// <summary>
    /// The built-in Identity role names (nameof gives the role name). SuperAdmin is the role the
    /// seed creates and passes every permission; SuperUser may also end AppStream processes.
    /// </summary>
    public enum Roles
    {
        SuperAdmin,
        SuperUser
    }
}
