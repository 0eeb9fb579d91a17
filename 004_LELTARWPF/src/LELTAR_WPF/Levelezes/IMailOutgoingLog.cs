namespace LELTAR_WPF.Levelezes;

/// <summary>A kimenő küldési próbák naplója (a program saját megvalósítása: <see cref="MailOutgoingLog"/>).</summary>
public interface IMailOutgoingLog
{
    /// <summary>
    /// Called before any network send. Complete later records the final outcome under the same id.
    /// </summary>
    void AddIntent(MailLogEntry entry);
    void Complete(Guid id, MailOutcome outcome, string? issue);
}
