namespace LELTAR_WPF;

/// <summary>A címkesablon-gyűjtemény tárolója (a program saját megvalósítása: <see cref="CimkeSablonTarolo"/>).</summary>
internal interface ICimkeSablonTarolo
{
    CimkeSablonGyujtemeny Betolt();
    void Ment(CimkeSablonGyujtemeny gyujtemeny);
}
