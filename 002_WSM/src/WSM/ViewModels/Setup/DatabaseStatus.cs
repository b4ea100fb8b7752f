namespace WSM.ViewModels.Setup
{
    /// <summary>
    /// Database connection status indicator.
    /// </summary>
    public enum DatabaseStatus
    {
        /// <summary>
        /// Connected and all structures present.
        /// </summary>
        Complete,

        /// <summary>
        /// Connected but missing required structures.
        /// </summary>
        NoStructure,

        /// <summary>
        /// Unable to connect with provided credentials.
        /// </summary>
        NotConnected
    }
}
