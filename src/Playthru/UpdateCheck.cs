/*
 * Fetches the download page, pulls the advertised version from its HTML with regular expressions,
 * and reports an update only when that version is newer than the running one. CheckAsync downloads
 * the page, Parse picks the version and a matching .exe link, and Compare orders versions by major
 * number, minor number and an optional trailing letter.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Playthru;

internal static class UpdateCheck
{
    /// <summary>
    /// Captures the text of the element whose id is buildtag; VersionPattern then searches that
    /// text for the version.
    /// </summary>
    private static readonly Regex BuildTagPattern = new(
        @"id=[""']buildtag[""'][^>]*>(?<text>[^<]*)<",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Used only when no build tag yields a version, matching text such as "Windows / v2.5b".
    /// </summary>
    private static readonly Regex TagLinePattern = new(
        @"windows\s*/\s*v(?<version>\d+\.\d+[a-z]?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex VersionPattern = new(
        @"(?<version>\d+\.\d+[a-z]?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ExeLinkPattern = new(
        @"href=[""'](?<href>[^""']+\.exe)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            // Any failure, including the eight-second timeout, lands in the catch and yields null,
            // so callers see no update rather than an error.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Playthru/" + AppInfo.Version);
            var html = await http.GetStringAsync("https://downloads.example/").ConfigureAwait(false);
            return Parse(html);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static UpdateInfo? Parse(string html)
    {
        var version = ReadSiteVersion(html);
        // An equal or older version returns null, so only strictly newer builds are offered.
        if (version is null || Compare(version, AppInfo.Version) <= 0)
            return null;

        return new UpdateInfo(version, ReadDownloadUrl(html, version));
    }

    public static int Compare(string a, string b)
    {
        var (aMajor, aMinor, aLetter) = Split(a);
        var (bMajor, bMinor, bLetter) = Split(b);
        if (aMajor != bMajor)
            return aMajor - bMajor;
        if (aMinor != bMinor)
            return aMinor - bMinor;
        // A letter ranks after the plain number: 1.2 splits to letter 0 and 1.2a to letter 1, so
        // Compare("1.2a", "1.2") returns 1.
        return aLetter - bLetter;
    }

    private static string? ReadSiteVersion(string html)
    {
        var tag = BuildTagPattern.Match(html);
        if (tag.Success)
        {
            var m = VersionPattern.Match(tag.Groups["text"].Value);
            if (m.Success)
                return m.Groups["version"].Value;
        }

        var line = TagLinePattern.Match(html);
        return line.Success ? line.Groups["version"].Value : null;
    }

    private static string ReadDownloadUrl(string html, string version)
    {
        string? first = null;
        foreach (Match m in ExeLinkPattern.Matches(html))
        {
            var href = m.Groups["href"].Value;
            // A link containing the new version wins; otherwise the first .exe link is used, and
            // with none at all the page address itself.
            if (href.IndexOf(version, StringComparison.OrdinalIgnoreCase) >= 0)
                return Resolve(href);
            first ??= href;
        }
        return first is not null ? Resolve(first) : "https://downloads.example/";
    }

    /// <summary>
    /// Relative hrefs are resolved against the page address, and an href that cannot be resolved
    /// falls back to that address.
    /// </summary>
    private static string Resolve(string href) =>
        Uri.TryCreate(new Uri("https://downloads.example/"), href, out var uri)
            ? uri.ToString()
            : "https://downloads.example/";

    private static (int major, int minor, int letter) Split(string version)
    {
        var m = VersionPattern.Match(version);
        if (!m.Success)
            return (0, 0, 0);

        var numeric = m.Groups["version"].Value;
        var parts = numeric.Split('.');
        int.TryParse(parts[0], out var major);
        // Only the leading digits count, so "5b" gives 5; a failed parse leaves 0.
        int.TryParse(parts.Length > 1
            ? new string(parts[1].TakeWhile(char.IsDigit).ToArray())
            : "0", out var minor);
        char suffix = numeric[^1];
        // a maps to 1, b to 2 and so on.
        var letter = char.IsLetter(suffix) ? char.ToLowerInvariant(suffix) - 'a' + 1 : 0;
        return (major, minor, letter);
    }
}
