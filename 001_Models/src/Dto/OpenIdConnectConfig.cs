namespace Models.Dto;

/// <summary>
/// The OpenID Connect sign-in settings. SessionTimeout is in minutes.
/// </summary>
public class OpenIdConnectConfig
{
    public bool IsEnabled { get; set; }

    public string Authority { get; set; }

    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public int SessionTimeout { get; set; }

    public string ButtonText { get; set; }
}
