namespace LELTAR_WPF;

/// <summary>A kész címkekép nyomtatása (a program saját megvalósítása: <see cref="CimkeNyomtatoKezelo"/>); a nyomtatási munka azonosítóját adja.</summary>
internal interface ICimkeNyomtatoKimenet
{
    int Nyomtat(CimkeNyomtatoProfil profil, CimkeMeret meret, CimkeRaszterKep kep);
}
