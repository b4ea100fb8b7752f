namespace Models.Dto;

/// <summary>
/// The litigation secret, read from JSON: client credentials for the hold service's token
/// endpoint (client-credentials grant; GrantType empty means "client_credentials") and the
/// address that answers whether a user is on hold.
/// </summary>
public class LitigationCredentials
{
    public string GrantType { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string TokenUrl { get; set; }
    public string HoldCheckUrl { get; set; }
}
