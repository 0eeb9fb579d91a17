using LELTAR.NAV;

namespace LELTAR_WPF;

/// <summary>A nyitott mentés eÁFA adózói hatóköre. Adószám nem üres szöveg, hanem a modell
/// bontása által biztosított nyolcjegyű törzs.</summary>
internal sealed record NavEafaHatokor(Guid Ceg, string Adoszam, NavKornyezet Kornyezet, DateOnly Tol, DateOnly Ig);

/// <summary>Egy háttérben futó eÁFA-lekérdezés munkája.</summary>
internal sealed record NavEafaHatterMunka(int Verzio, NavEafaHatokor Hatokor, string FejlesztoAdoszam, bool Folytatando, Guid FutasAzon);
