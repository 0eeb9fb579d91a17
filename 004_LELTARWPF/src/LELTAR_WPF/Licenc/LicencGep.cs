/*
 * Derives the machine fingerprint as a lowercase hex SHA-256 of the 64-bit registry MachineGuid,
 * prefixed with a fixed label. The result is 64 characters, the form LicencEllenorzo compares with
 * machine_fingerprint.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LELTAR_WPF.Licenc;

/// <summary>Windows MachineGuid alapú helyi ujjlenyomat; a nyers azonosítót nem tölti fel.</summary>
internal static class LicencGep
{
    internal static string Lenyomat()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var kulcs = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return LenyomatKeszitese(kulcs?.GetValue("MachineGuid") as string);
    }

    internal static string LenyomatKeszitese(string? machineGuid)
    {
        // A missing, unparsable or empty GUID throws.
        if (!Guid.TryParse(machineGuid, out var azonosito) || azonosito == Guid.Empty)
            throw new InvalidOperationException("A Windows telepítésazonosítója nem olvasható.");
        var bajtok = Encoding.UTF8.GetBytes($"LELTAR-DESKTOP|machine-fingerprint|v1|{azonosito:D}");
        // The input bytes are zeroed even if hashing throws.
        try { return Convert.ToHexStringLower(SHA256.HashData(bajtok)); }
        finally { CryptographicOperations.ZeroMemory(bajtok); }
    }
}
