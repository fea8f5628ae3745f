namespace GarveRia.Security.Licensing;

/// <summary>
/// Settings of the central licence server, bound from the "CentralLicensing" configuration
/// section. Nothing is set by default, so the central check stays off until the settings name a
/// server.
/// </summary>
public sealed class CentralLicenseOptions
{
    public string BaseUrl { get; set; } = string.Empty;

    public string ApiKey { get; set; } = string.Empty;

    public int TimeoutSeconds { get; set; } = 10;

    public bool IsConfigured =>
        Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
