using System.Diagnostics;
using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary><c>docked.json</c>: which windows each copy of the manager had docked, for the next copy to put back.</summary>
[Collection(DataFolderCollection.Name)]
public class DockedStateTests : DataFolderScope
{
    private static readonly int Me = Process.GetCurrentProcess().Id;

    [Fact]
    public void EachCopyReplacesOnlyItsOwnShare()
    {
        DockedState.ReplaceEverything([Window(Me + 1, 0x10)]);
        DockedState.Record([Window(Me, 0x20)]);
        DockedState.Record([Window(Me, 0x30)]);

        var saved = DockedState.Load();
        Assert.Equal(new[] { 0x10L, 0x30L }, saved.Select(w => w.Handle));
        Assert.Equal((0x14CF0000L, 10, 20, 640, 480, "Frodo"),
            (saved[1].OriginalStyle, saved[1].X, saved[1].Y, saved[1].Width, saved[1].Height, saved[1].Label));

        DockedState.Clear();
        Assert.Equal(new[] { 0x10L }, DockedState.Load().Select(w => w.Handle));
    }

    /// <summary>A damaged record is moved aside rather than overwritten; the first one set aside is kept.</summary>
    [Fact]
    public void DamagedRecordIsSetAsideOnce()
    {
        var path = Write("docked.json", "[{\"Handle\": ");
        Assert.Empty(DockedState.Load());

        Write("docked.json", "garbage");
        Assert.Empty(DockedState.Load());

        Assert.Equal("[{\"Handle\": ", File.ReadAllText(path + ".corrupt"));
    }

    /// <summary>Only an owner known to be gone frees its windows for another copy to claim.</summary>
    [Theory]
    [InlineData("self", true)]
    [InlineData("0", false)]
    [InlineData("2147483647", false)]
    public void WindowsOfAGoneOwnerAreFreeToClaim(string owner, bool running) =>
        Assert.Equal(running, DockedState.OwnerIsRunning(Window(owner == "self" ? Me : int.Parse(owner), 0x10)));

    private static DockedWindow Window(int owner, long handle) => new()
    {
        OwnerProcessId = owner, Handle = handle, OriginalStyle = 0x14CF0000, X = 10, Y = 20, Width = 640, Height = 480, Label = "Frodo",
    };
}
