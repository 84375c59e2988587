namespace Mivarel.Agent.Core;

/// <summary>Live printer enumeration + enqueueing.</summary>
public interface IPrinterBackend
{
    IReadOnlyList<PrinterInfo> List();
    /// <summary>Enqueue an already-rendered job.</summary>
    void Print(PrintJob job);
}

/// <summary>Prompts the interactive user about an origin's access.</summary>
public interface IPermissionPrompt
{
    /// <summary>
    /// Null is a third answer besides allow and deny.
    /// </summary>
    Task<bool?> Ask(string origin);
}

/// <summary>Read-only license state.</summary>
public interface ILicenseStatus
{
    bool IsLicensed { get; }
}
