/*
 * Immutable printer entry holding a name, a default flag and an optional Dpi that defaults to
 * null.
 */
namespace Mivarel.Agent.Core;

public sealed record PrinterInfo(string Name, bool IsDefault, int? Dpi = null);
