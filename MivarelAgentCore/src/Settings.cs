using System.Text.Json;

namespace Mivarel.Agent.Core;

/// <summary>Persisted user settings.</summary>
public sealed class SettingsData
{
    public List<string> Allowed { get; set; } = new();
    public List<string> Denied { get; set; } = new();
    public bool AllowLocalhost { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public bool RunAtStartup { get; set; } = true;
    public string? DefaultPrinter { get; set; }
    /// <summary>Agent API key.</summary>
    public string? AgentKey { get; set; }
    /// <summary>Signed license certificate blob.</summary>
    public string? LicenseCert { get; set; }
    /// <summary>Auto-update attempt memory: the newest version whose apply was attempted.</summary>
    public string? UpdateTriedVersion { get; set; }
    /// <summary>When UpdateTriedVersion last failed. Null = no recorded failure.</summary>
    public DateTime? UpdateTriedUtc { get; set; }
}

/// <summary>JSON-backed settings store: atomic writes, thread-safe snapshots, change events.</summary>
public sealed class Settings
{
    /// <summary>
    /// Guards every read and write of _data; Changed is raised outside it so handlers may call Read
    /// or Update without deadlocking.
    /// </summary>
    private readonly Lock _lock = new();
    private SettingsData _data;

    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tordaria");

    public static string DefaultPath => Path.Combine(DefaultDir, "settings.json");

    /// <summary>Path the settings persist to; null for in-memory test instances.</summary>
    public string? FilePath { get; }

    /// <summary>Raised after every update (from the calling thread).</summary>
    public event Action? Changed;

    public Settings(SettingsData? data = null, string? filePath = null)
    {
        // A null data argument starts from defaults, and a null path keeps the instance purely in
        // memory.
        _data = data ?? new SettingsData();
        FilePath = filePath;
    }

    /// <summary>Load from disk; a missing or corrupt file yields defaults (never crashes).</summary>
    public static Settings Load(string? path = null)
    {
        path ??= DefaultPath;
        SettingsData? data = null;
        try
        {
            if (File.Exists(path))
                data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(path), JsonOpts.Options);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file is treated like a missing one, so startup never
            // fails on bad settings.
            data = null;
        }
        data ??= new SettingsData();
        // JSON holding "Allowed": null would leave the list null; restoring empty lists lets
        // callers skip null checks.
        data.Allowed ??= new();
        data.Denied ??= new();
        return new Settings(data, path);
    }

    /// <summary>Thread-safe snapshot read.</summary>
    public T Read<T>(Func<SettingsData, T> get)
    {
        // The snapshot is only as safe as what get returns: a list handed out by reference can
        // still change after the lock is released.
        lock (_lock) return get(_data);
    }

    /// <summary>Mutate and persist atomically (write tmp + move). Changes never reach the file half-written.</summary>
    public void Update(Action<SettingsData> change)
    {
        lock (_lock)
        {
            // If change throws, nothing is saved and Changed is not raised, though edits it
            // already made stay in memory.
            change(_data);
            Save();
        }
        // Raised even when the save silently failed, so listeners see the in-memory state, not
        // necessarily the file.
        Changed?.Invoke();
    }

    private void Save()
    {
        if (FilePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing beside the target and then moving it keeps a crash from leaving a truncated
            // settings.json.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_data, JsonOpts.Indented));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Best-effort persistence; never fail the API over it.
        }
    }
}
