namespace CysaFen.Launcher.Services;

/// <summary>
/// The portal address and the key that manifest signatures are checked with.
/// </summary>
public static class LauncherConstants
{
    /// <summary>
    /// Ends with "/" so that paths such as "launcher/manifest" can be appended. The environment
    /// variable points the launcher at another portal, for example a local test portal.
    /// </summary>
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("CYSAFEN_API_BASE_URL") ?? "https://portal.example/api/";

    /// <summary>
    /// Only the portal holds the matching private key, so only it can sign a manifest that passes.
    /// </summary>
    public const string ManifestPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzqkWoANUmI1hxZTKybY4
        T7B9KEfQuFOV6eILXQZdwc/n5XhZ3eJio4dYjitTk0fIczsyduZy0l6EpRioNu22
        bIcQpNGwnnxkQdK11LsApEHeOXR4+lnD0fsZD81jdd3j1FEttpYEEWNi6pMEvP67
        j0j8Dg29siLL/dD0lnE2dWiFg+aJKL2t7wxqUjzoJ/pikI15riMExhe3fVDKLiQN
        GbCFQIrZAM220wSsq/o4wKh2uSPb0XbfrZWGuqXCBnJubBNXp2lAJiz51PIAgBOH
        YgOap/w2iH1Em72mk6waxV631+ctiHfhexWYABX4iLLI+w6rWzTa5xutaIAvvIo+
        BQIDAQAB
        -----END PUBLIC KEY-----
        """;
}
