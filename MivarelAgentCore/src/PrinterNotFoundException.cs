namespace Mivarel.Agent.Core;

/// <summary>Requested printer is unknown on this host.</summary>
public sealed class PrinterNotFoundException(string printer)
    : Exception($"Printer '{printer}' was not found")
{
    /// <summary>
    /// Keeps the requested name so callers can report it without parsing the message.
    /// </summary>
    public string Printer { get; } = printer;
}
