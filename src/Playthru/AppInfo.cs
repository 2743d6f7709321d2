/*
 * Holds the app version and site address; DisplayVersion prefixes the version with v.
 */
namespace Playthru;

internal static class AppInfo
{
    public const string Version = "0.33";

    public const string SiteUrl = "https://product.example/";

    public static string DisplayVersion => "v" + Version;
}
