using System;
using System.IO;

namespace LELTAR_WPF;

/// <summary>
/// Fájl atomi írása: a tartalom ugyanabban a mappában ideiglenes fájlba kerül, lemezre ürül,
/// majd egy lépésben a végleges nevére. Félig írt fájl így nem maradhat a helyén.
/// </summary>
internal static class AtomiFajlIro
{
    internal static void Ir(string path, byte[] tartalom, bool allowOverwrite)
    {
        ArgumentNullException.ThrowIfNull(tartalom);
        string teljes = Path.GetFullPath(path);
        string mappa = Path.GetDirectoryName(teljes)!;
        Directory.CreateDirectory(mappa);
        string ideiglenes = Path.Combine(mappa,
            "." + Path.GetFileName(teljes) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(ideiglenes, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(tartalom, 0, tartalom.Length);
                stream.Flush(true);
            }
            File.Move(ideiglenes, teljes, allowOverwrite);
        }
        finally
        {
            if (File.Exists(ideiglenes))
            {
                File.Delete(ideiglenes);
            }
        }
    }
}
