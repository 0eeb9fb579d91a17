namespace LELTAR_WPF
{
    /// <summary>Egy munkalap háttérben futó mentésének (törlésének) folyamatjelzője: az utolsó jelentett lépés.</summary>
    internal sealed class MunkalapMentesFolyamat : IProgress<string>
    {
        internal string UtolsoLepes { get; private set; } = "";

        public void Report(string lepes) => UtolsoLepes = lepes ?? "";
    }
}
