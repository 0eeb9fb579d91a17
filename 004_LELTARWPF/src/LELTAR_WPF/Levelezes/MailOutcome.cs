namespace LELTAR_WPF.Levelezes;

/// <summary>Egy küldési próba állapota a helyi naplóban: szándék, SMTP-elfogadás, hiba vagy bizonytalan.</summary>
public enum MailOutcome
{
    /// <summary>
    /// Written before the transport runs. It stays in the log if the final outcome cannot be saved.
    /// </summary>
    Intended,
    AcceptedBySmtp,
    Failed,
    Uncertain
}
