/*
 * Feeds HTML pages to UpdateCheck.Parse. It checks which version it reads, which download link it
 * picks, how a relative or missing link is resolved, and that an old or missing version gives
 * null. It also checks how Compare orders versions with a trailing letter.
 */
using Playthru;
using Xunit;

namespace Playthru.Tests;

public class UpdateCheckTests
{
    [Fact]
    public void ReadsTheSiteVersionAndItsDownloadLinkWhenNewer()
    {
        const string page = """
            <html><body>
            <span id="buildtag" class="tag">Build v0.34b</span>
            <a href="/files/playthru-setup-0.33.exe">old</a>
            <a href="/files/playthru-setup-0.34b.exe">new</a>
            </body></html>
            """;

        // The version comes from the element with id buildtag, with its leading v dropped. The
        // link chosen is the one naming 0.34b, not the earlier 0.33 link, and its relative path is
        // joined to the site root.
        var info = UpdateCheck.Parse(page);

        Assert.NotNull(info);
        Assert.Equal("0.34b", info.Version);
        Assert.Equal("https://downloads.example/files/playthru-setup-0.34b.exe", info.DownloadUrl);
    }

    [Fact]
    public void FallsBackToTheTagLineAndTheFirstLink()
    {
        // Without a buildtag element, the version is taken from the v1.2 text, and the first link
        // is used as it stands because it is already absolute.
        const string page = "<p>Windows / v1.2</p><a href='https://cdn.example/get.exe'>get</a><a href='other.exe'>x</a>";

        var info = UpdateCheck.Parse(page);

        Assert.NotNull(info);
        Assert.Equal("1.2", info.Version);
        Assert.Equal("https://cdn.example/get.exe", info.DownloadUrl);
    }

    [Fact]
    public void NoLinkPointsAtTheSiteRoot()
    {
        var info = UpdateCheck.Parse("<b id='buildtag'>0.40</b>");

        Assert.Equal("https://downloads.example/", info?.DownloadUrl);
    }

    [Theory]
    [InlineData("<b id='buildtag'>v0.33</b>")]
    [InlineData("<b id='buildtag'>v0.32c</b>")]
    [InlineData("<p>no version here</p>")]
    public void ThisBuildOrOlderOrNoVersionIsNoUpdate(string page)
    {
        // v0.33 and v0.32c both give null, as does a page with no version at all.
        Assert.Null(UpdateCheck.Parse(page));
    }

    [Theory]
    [InlineData("0.33b", "0.33a", 1)]
    [InlineData("0.33a", "0.33", 1)]
    [InlineData("0.4", "0.33", -1)]
    [InlineData("1.0", "0.99z", 1)]
    [InlineData("0.33", "0.33", 0)]
    [InlineData("0.33B", "0.33b", 0)]
    public void VersionLettersRankAboveNoLetter(string a, string b, int sign)
    {
        // Parts compare as numbers, so 0.4 is below 0.33 because 4 is less than 33. A trailing
        // letter ranks above none, and letter case is ignored.
        Assert.Equal(sign, Math.Sign(UpdateCheck.Compare(a, b)));
    }
}
