namespace Box.Applications.Synk.Interfaces;

/// <summary>
/// Kennzeichnet den Arbeitsdienst des Synk-Clients (auch Kategorie der Logger).
/// </summary>
public interface IWorker
{
}
