/*
 * Archives raw response bytes as XML files under one directory per tax number and environment,
 * with one subfolder per operation name. Each save writes the bytes to a temporary file, flushes
 * it to disk, and then moves it to its final name. A file with a final name therefore only appears
 * once its full content has been written.
 */
using System.Security.Cryptography;

namespace LELTAR.NAV;

internal sealed class NavBejovoValaszArchivum
{
    private readonly string konyvtar;

    internal NavBejovoValaszArchivum(string gyoker, string adoszam, NavKornyezet kornyezet)
    {
        // Requires exactly eight ASCII digits, so values such as "1234567" or "1234567a" throw
        // before any path is built.
        if (adoszam.Length != 8 || !adoszam.All(char.IsAsciiDigit))
            throw new ArgumentException("Nyolcjegyű NAV-adószámtörzs szükséges.", nameof(adoszam));
        konyvtar = Path.Combine(gyoker, $"{adoszam}-{NavAdatszolgaltatasiBeallitasTarolo.Kod(kornyezet)}");
    }

    internal async Task MentAsync(string muvelet, ReadOnlyMemory<byte> valasz, CancellationToken token)
    {
        string mappa = Path.Combine(konyvtar, muvelet);
        Directory.CreateDirectory(mappa);
        string alap = Guid.NewGuid().ToString("N");
        // The final name joins a fresh GUID with the uppercase hex SHA-256 of the content, so
        // saving identical bytes twice still yields two distinct files.
        string vegleges = Path.Combine(mappa, $"{alap}-{Convert.ToHexString(SHA256.HashData(valasz.Span))}.xml");
        string ideiglenes = Path.Combine(mappa, $"{alap}.tmp");
        try
        {
            using (FileStream stream = new(ideiglenes, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(valasz, token).ConfigureAwait(false);
                // Flush(true) forces the data to disk before the move, so the final name never
                // points at unwritten content.
                stream.Flush(true);
            }
            // After a successful move the temporary path no longer exists, and the Delete in
            // finally does nothing. If the write fails, that Delete removes the partial temporary
            // file.
            File.Move(ideiglenes, vegleges);
        }
        finally { File.Delete(ideiglenes); }
    }
}
