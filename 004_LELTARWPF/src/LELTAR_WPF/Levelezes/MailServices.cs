/*
 * Provides file helpers for the mail archive: lowercase SHA-256 hex hashing, atomic writes through
 * AtomiFajlIro, and a format check for hashes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using LELTAR.Shared;

namespace LELTAR_WPF.Levelezes
{
    internal static class MailLocalFiles
    {
        public static string Hash(byte[] bytes) =>
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        public static void WriteAtomic(string path, byte[] bytes, bool replace) =>
            AtomiFajlIro.Ir(path, bytes, replace);

        /// <summary>
        /// Accepts only the form Hash produces: exactly 64 characters, each 0-9 or lowercase a-f.
        /// An uppercase digest, or any other character, is rejected.
        /// </summary>
        public static void CheckHash(string hash)
        {
            if (hash is null || hash.Length != 64)
                throw new InvalidDataException("Hibás archívumazonosító.");
            foreach (var c in hash)
                if (c is < '0' or > '9' and < 'a' or > 'f')
                    throw new InvalidDataException("Hibás archívumazonosító.");
        }
    }

}
