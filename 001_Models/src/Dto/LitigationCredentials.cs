namespace Models.Dto;

/// <summary>
/// The litigation secret, read from JSON.
/// </summary>
public class LitigationCredentials
{
}
