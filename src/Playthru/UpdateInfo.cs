/*
 * Holds an update's version string and download URL, both set at construction.
 */
namespace Playthru
{
    internal sealed class UpdateInfo(string version, string downloadUrl)
    {
        public string Version { get; } = version;
        public string DownloadUrl { get; } = downloadUrl;
    }
}
