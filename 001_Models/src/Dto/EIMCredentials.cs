namespace Models.Dto;

/// <summary>
/// Client credentials for the identity lifecycle service, read from a JSON secret. Empty token
/// URLs mean the built-in endpoints.
/// </summary>
public class EIMCredentials
{
    public string EIMGrantType { get; set; }

    public string EIMClientId { get; set; }

    public string EIMSecret { get; set; }

    public string BearerTokenUrl { get; set; }

    public string AccessTokenUrl { get; set; }
}
