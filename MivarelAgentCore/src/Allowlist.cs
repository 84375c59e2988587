namespace Mivarel.Agent.Core;

/// <summary>
/// Which web origins may print, kept in Settings.Allowed/Denied. The Portal is always allowed, and
/// localhost while Settings.AllowLocalhost is on.
/// </summary>
public sealed class Allowlist(Settings settings)
{
    public const string Portal = "https://tordaria.app";

    public IReadOnlyList<string> UserAllowed => settings.Read(s => s.Allowed.ToArray());
    public IReadOnlyList<string> UserDenied => settings.Read(s => s.Denied.ToArray());

    /// <summary>
    /// "scheme://host[:port]" in lower case with the default port dropped, or null unless the input
    /// is an absolute https origin (http only for localhost) with no user info, query, fragment or path.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (!Uri.TryCreate(input?.Trim(), UriKind.Absolute, out var u)
            || !(u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && IsLocal(u.Host))
            || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0 || u.AbsolutePath != "/")
            return null;
        return u.IsDefaultPort ? $"{u.Scheme}://{u.Host}" : $"{u.Scheme}://{u.Host}:{u.Port}";
    }

    private static bool IsLocal(string host) => host is "localhost" or "127.0.0.1";

    /// <summary>True allowed, false denied or not a valid origin, null not on file (ask the user).</summary>
    public bool? Check(string origin)
    {
        if (Normalize(origin) is not { } o) return false;
        if (o == Portal) return true;
        return settings.Read<bool?>(s =>
            s.AllowLocalhost && IsLocal(new Uri(o).Host) ? true
            : s.Denied.Contains(o) ? false
            : s.Allowed.Contains(o) ? true : null);
    }

    /// <summary>False for input that is not an origin; otherwise it moves to the allowed list.</summary>
    public bool Add(string input) => Put(input, allow: true);

    public void Deny(string origin) => Put(origin, allow: false);

    public void Remove(string origin) => settings.Update(s => { s.Allowed.Remove(origin); s.Denied.Remove(origin); });

    private bool Put(string input, bool allow)
    {
        if (Normalize(input) is not { } o) return false;
        settings.Update(s =>
        {
            s.Allowed.Remove(o);
            s.Denied.Remove(o);
            (allow ? s.Allowed : s.Denied).Add(o);
        });
        return true;
    }
}
