using System.Text.Json;

namespace Mivarel.Agent.Core;

/// <summary>The one set of JSON options: web defaults (camelCase, case-insensitive reads).</summary>
public static class JsonOpts
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The same, indented, for settings.json.</summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };
}
