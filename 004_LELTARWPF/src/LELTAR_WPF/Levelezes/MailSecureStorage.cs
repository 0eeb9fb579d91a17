/*
 * Keeps SMTP settings on disk as JSON protected with Windows DPAPI in current-user scope plus a
 * fixed entropy value, so only the same Windows account can decrypt them. Load decrypts,
 * deserializes and validates the settings. Save validates first, refuses to replace an existing
 * file that Load cannot read, and then writes the protected bytes atomically. The plain JSON
 * buffers are zeroed after use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF.Levelezes
{
    public sealed class MailSettingsStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LELTAR.Mail.Settings.v1");

        private readonly string path;

        public MailSettingsStore(string? filePath = null)
        {
            path = Path.GetFullPath(filePath ?? Path.Combine(
                LeltarKozosUtvonalak.GyokerKonyvtarUt, "Levelezes", "smtp.dat"));
        }

        public MailSenderSettings? Load()
        {
            // A missing file means nothing has been saved yet, so Load returns null instead of
            // throwing.
            if (!File.Exists(path))
                return null;
            byte[]? plain = null;
            try
            {
                plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                    DataProtectionScope.CurrentUser);
                // A JSON literal null deserializes to null and is turned into
                // InvalidDataException.
                var settings = JsonSerializer.Deserialize<MailSenderSettings>(plain)
                    ?? throw new InvalidDataException();
                settings.Validate();
                return settings;
            }
            catch (Exception exception) when (exception is CryptographicException or ArgumentException
                or JsonException or InvalidDataException)
            {
                // Decryption, JSON and validation failures all become this one exception, while
                // other errors, such as file I/O exceptions, propagate unchanged.
                throw new InvalidDataException("A helyi levelezési beállítások nem olvashatók. A fájl nem lett felülírva.");
            }
            finally
            {
                if (plain != null)
                    CryptographicOperations.ZeroMemory(plain);
            }
        }

        public void Save(MailSenderSettings settings)
        {
            settings.Validate();
            if (File.Exists(path))
                Load(); // hibás élő fájl nem írható felül
            var plain = JsonSerializer.SerializeToUtf8Bytes(settings);
            try
            {
                MailLocalFiles.WriteAtomic(path, ProtectedData.Protect(plain, Entropy,
                    DataProtectionScope.CurrentUser), replace: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }
}
