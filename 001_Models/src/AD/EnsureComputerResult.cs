namespace Models.AD;

/// <summary>
/// Outcome of checking for a computer account before creating one. Success is true only when no
/// account of that name exists; AlreadyCorrect is set when one exists in the target OU.
/// </summary>
public class EnsureComputerResult
{
    public bool Success { get; set; }

    public bool Moved { get; set; }

    public bool AlreadyCorrect { get; set; }

    public string Message { get; set; }

    public string DistinguishedName { get; set; }
}
