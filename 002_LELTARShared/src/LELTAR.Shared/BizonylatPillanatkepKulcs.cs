namespace LELTAR.Shared;

/// <summary>
/// Ellentétes pillanatképhez szükséges forrásbizonylat típusa és azonosítója.
/// </summary>
public readonly struct BizonylatPillanatkepKulcs
{
    /// <summary>
    /// Nothing is validated: any type text and any id are stored as given.
    /// </summary>
    public BizonylatPillanatkepKulcs(string bizonylatTipus, int bizonylatId)
    {
        BizonylatTipus = bizonylatTipus;
        BizonylatId = bizonylatId;
    }

    public string BizonylatTipus { get; }
    public int BizonylatId { get; }
}
