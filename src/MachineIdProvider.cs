/*
 * Builds a stable machine identifier from the Windows MachineGuid, falling back to machine name,
 * domain and OS version, then hashes it with SHA-256 under a fixed prefix.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Jalnetia.Network.LegendPlatform;

public static class MachineIdProvider
{
    private const string FingerprintNamespace = "Jalnetia.Network.Machine.v1";

    public static string GetMachineId()
    {
        var raw = ReadWindowsMachineGuid();
        // Used when the registry value is missing or unreadable; this fallback changes if the
        // machine is renamed or the OS version changes.
        if (string.IsNullOrWhiteSpace(raw)) raw = $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.OSVersion.Version}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{FingerprintNamespace}|{raw.Trim()}"));
        // Yields 64 uppercase hex characters from the 32-byte hash.
        return Convert.ToHexString(bytes);
    }

    private static string? ReadWindowsMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real key rather than the WOW6432Node
            // copy.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return crypto?.GetValue("MachineGuid")?.ToString();
        }
        catch { return null; }
    }
}
