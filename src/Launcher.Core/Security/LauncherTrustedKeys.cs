namespace Launcher.Core.Security;

/// <summary>
/// Public keys whose launch manifest signatures the launcher trusts, by key id.
/// </summary>
public static class LauncherTrustedKeys
{
    /// <summary>
    /// ECDSA P-256 SubjectPublicKeyInfo keys, base64. The one key here is the public half of the
    /// platform stand-in's signing key (stubs/PlatformApi/manifest-signing-key.pem).
    /// </summary>
    public static IReadOnlyDictionary<string, string> ManifestPublicKeys { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["platform-standin-2026"] =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDn/W+Iq1lfn6lAgc7nx6yjo5MocP4t6E4m18/XFalqNO7c6JNxiosrIray+oPmIIfBzqM3r3vHkbTvhwkfAR3w==",
    };
}
