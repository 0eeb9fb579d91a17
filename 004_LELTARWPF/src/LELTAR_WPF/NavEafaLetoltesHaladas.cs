namespace LELTAR_WPF;

/// <summary>Az eÁFA háttérszinkron állása: szöveg, mentett és összes szakasz, az aktuális szakasz.</summary>
internal sealed record NavEafaLetoltesHaladas(
    string Szoveg,
    int Mentve,
    int Osszes,
    DateOnly? SzakaszTol,
    DateOnly? SzakaszIg,
    bool AdatokValtoztak);
