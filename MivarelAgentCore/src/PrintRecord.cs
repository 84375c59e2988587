/*
 * Immutable record of one print job, with its UTC time, page and copy counts, millimetre
 * dimensions and error text.
 */
namespace Mivarel.Agent.Core;

public sealed record PrintRecord(
    string JobId, DateTime AtUtc, string Origin, string Printer,
    int Pages, int Copies, double WidthMm, double HeightMm, string Error);
