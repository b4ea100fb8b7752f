namespace WSM.ViewModels.Options;

/// <summary>
/// The portal's own settings shown on the settings page: branding, the general switches, the
/// outgoing webhook, the licence key, the remote service account and mail.
/// </summary>
public class Settings
{
    public BrandingSettings Branding { get; set; }

    public bool DemoMode { get; set; }

    public bool MicroServiceEnabled { get; set; }

    public bool LocalAccounts { get; set; }

    /// <summary>
    /// Active Directory login, single domain only.
    /// </summary>
    public bool AdDomainLogin { get; set; }

    /// <summary>
    /// Password resets for local accounts.
    /// </summary>
    public bool PasswordReset { get; set; }

    public bool OptInHealthChecks { get; set; }

    /// <summary>
    /// Whether WorkSpace updates are sent to the webhook.
    /// </summary>
    public bool WebHookOutEnabled { get; set; }

    public string WebHookOutUrl { get; set; }

    public string WebHookOutKey { get; set; }

    public string LicenseKey { get; set; }

    public RemoteServiceSettings RemoteService { get; set; }

    public SmtpSettings Smtp { get; set; }
}

/// <summary>
/// The service name and the three footer texts.
/// </summary>
public class BrandingSettings
{
    public string Name { get; set; }

    public string FooterLeft { get; set; }

    public string FooterCentre { get; set; }

    public string FooterRight { get; set; }
}

/// <summary>
/// The remote service: reconciliation, its API key, the AD admin account, the AD module script
/// and the remote PowerShell servers.
/// </summary>
public class RemoteServiceSettings
{
    public bool EnableReconciliation { get; set; }

    public string ApiKey { get; set; }

    public string AdAdminUsername { get; set; }

    public string AdAdminPassword { get; set; }

    public string AdModuleScript { get; set; }

    public string RemotePowershellServers { get; set; }
}

/// <summary>
/// The mail server and its account.
/// </summary>
public class SmtpSettings
{
    public bool EnableSmtp { get; set; }

    public string Server { get; set; }

    public int? Port { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }
}
