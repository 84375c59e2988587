namespace Mivarel.Agent.Core;

/// <summary>
/// An already-rendered job as a web page posts it: Pages are PNG images (base64 in JSON), each
/// printed at WidthMm × HeightMm. A null Printer means the agent's default.
/// </summary>
public sealed record PrintJob(string? Printer, int Copies, double WidthMm, double HeightMm, IReadOnlyList<byte[]> Pages);
