using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>
/// The character picker's library over character files laid out as the client keeps them:
/// <c>Chars/&lt;config&gt;.ini</c> beside the executable, BBS entries in <c>BBS/&lt;name&gt;/BBS.INI</c>.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class CharacterLibraryTests : DataFolderScope
{
    private readonly string _exe;

    public CharacterLibraryTests()
    {
        _exe = Write(Path.Combine("Game", "megamud.exe"));
        Directory.CreateDirectory(Path.Combine(Root, "Game", "Chars"));
        Write(Path.Combine("Game", "BBS", "Shire", "BBS.INI"), "[Shire]\r\nTelnetAddr=bbs.shire.test\r\nTelnetPort=2323\r\n");
    }

    [Fact]
    public void CharactersAreFoundWithTheirBbsFreshestFirst()
    {
        Character(Path.Combine("Game", "Chars", "frodo.ini"), "[Player]\r\nName=Frodo\r\n[BBS]\r\nBbsName=Shire\r\n", daysAgo: 2);
        Character(Path.Combine("Game", "Chars", "alt.ini"), "[Player]\r\nLevel=1\r\n", daysAgo: 1);

        var found = CharacterLibrary.Discover([_exe]);

        Assert.Equal(new[] { "alt", "Frodo" }, found.Select(c => c.DisplayName));
        Assert.Equal(new BbsInfo("Shire", "bbs.shire.test", 2323), found[1].Bbs);
        Assert.Null(found[0].Bbs);
    }

    /// <summary>
    /// A character in a folder the user added names a BBS that lives beside a copy of the client;
    /// a folder reached twice is read once.
    /// </summary>
    [Fact]
    public void ExtraFolderCharacterFindsItsBbsBesideTheClient()
    {
        var extra = Path.Combine(Root, "Elsewhere");
        Character(Path.Combine("Elsewhere", "sam.ini"), "[Player]\r\nName=Sam\r\n[BBS]\r\nBbsName=Shire\r\n", daysAgo: 0);

        var sam = Assert.Single(CharacterLibrary.Discover([_exe, _exe], [extra, extra]));

        Assert.Equal("bbs.shire.test", sam.Bbs?.Address);
    }

    /// <summary>Which characters are already being played, by the config their window's title names.</summary>
    [Fact]
    public void RunningConfigsComeFromWindowTitles()
    {
        var running = CharacterLibrary.RunningConfigNames(["Frodo (Thief) [frodo] - MegaMUD", "MegaMUD - [Sam]", "MegaMUD"]);

        Assert.Equal(2, running.Count);
        Assert.Contains("FRODO", running);
        Assert.Contains("sam", running);
    }

    /// <summary>How a character file reads: sections and keys without case, comments skipped, a later key wins.</summary>
    [Theory]
    [InlineData("", "Top", "1")]
    [InlineData("PLAYER", "name", "Baggins")]
    [InlineData("Player", "; Name", null)]
    [InlineData("BBS", "BbsName", "")]
    [InlineData("Health", "HpLogoff%", null)]
    public void CharacterFileReadsAsSectionsOfKeys(string section, string key, string? value)
    {
        var file = Write("x.ini", "Top = 1\r\n; Name=Commented\r\n[Player]\r\nName=Frodo\r\n[player]\r\nname = Baggins\r\nLevel=3\r\n[BBS]\r\nBbsName=\r\n");

        Assert.Equal(value, MegaMudConfig.Value(MegaMudConfig.ReadIni(file), section, key));
    }

    private void Character(string relative, string contents, int daysAgo) =>
        File.SetLastWriteTimeUtc(Write(relative, contents), DateTime.UtcNow.AddDays(-daysAgo));
}
