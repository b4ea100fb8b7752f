namespace Models.Dto
{
    /// <summary>
    /// The form's choices; the names match Models.Enums.InstallerType and DetectMode, which the
    /// services parse them into.
    /// </summary>
    public enum InstallerTypeVm
    {
        EXE,
        MSI
    }

    public enum DetectModeVm
    {
        FilePath,
        MsiProductCode,
        RegistryValue
    }
}
