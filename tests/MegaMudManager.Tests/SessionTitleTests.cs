using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

public class SessionTitleTests
{
    [Fact]
    public void LoggedInTitleNamesCharacterClassAndConfig()
    {
        var title = SessionTitle.Parse("Frodo (Magic User) [frodo-omni] - MegaMUD");

        Assert.Equal(("Frodo", "Magic User", "frodo-omni"), (title.Character, title.ClassName, title.Config));
    }

    /// <summary>The tab is named by the character, else the configuration, else the program.</summary>
    [Theory]
    [InlineData("45% Frodo (Warrior) [frodo]", "Frodo (Warrior)")]          // health in front is not the name
    [InlineData("MegaMUD - Frodo (Warrior) [frodo]", "Frodo (Warrior)")]    // nor is a caption before " - "
    [InlineData("45% (Warrior) [frodo]", "frodo")]                          // nothing left of the name
    [InlineData("MegaMUD - [Default Configuration]", "Default Configuration")]
    [InlineData(null, "MegaMUD")]
    public void TabLabelFallsBackFromCharacterToConfigToProgram(string? raw, string label) =>
        Assert.Equal(label, SessionTitle.Parse(raw).TabLabel);
}
