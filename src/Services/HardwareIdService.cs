using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CysaFen.Launcher.Services;

/// <summary>
/// Identifies this machine to the portal and to the game client.
/// </summary>
public static class HardwareIdService
{
    /// <summary>
    /// Only values that stay the same between runs on one machine go into the hash, so every call
    /// gives the same lowercase hex id.
    /// </summary>
    public static string GetHardwareId()
    {
        var source = $"{Environment.MachineName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}|{Environment.OSVersion.Platform}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
    }
}
