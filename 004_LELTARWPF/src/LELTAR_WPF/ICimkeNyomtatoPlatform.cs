namespace LELTAR_WPF;

/// <summary>A nyomtató megnyitása egy címkeméretre (a program saját megvalósítása a Windows-nyomtatásisor-kezelőn: <see cref="CimkeNyomtatoPlatform"/>).</summary>
internal interface ICimkeNyomtatoPlatform
{
    ICimkeNyomtatoMunkamenet Megnyit(CimkeNyomtatoProfil profil, CimkeMeret meret);
}
