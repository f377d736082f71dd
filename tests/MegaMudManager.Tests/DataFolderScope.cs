using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>
/// Every test class that moves <see cref="DataFolder"/> joins this collection: the data folder is
/// process-wide, and xunit would otherwise run those classes side by side against each other's root.
/// </summary>
[CollectionDefinition(Name)]
public sealed class DataFolderCollection
{
    public const string Name = "DataFolder";
}

/// <summary>
/// Points <see cref="DataFolder"/> at a fresh temp folder for one test and puts the default back
/// afterwards, so nothing a test writes (the manager's own log included) reaches the real data.
/// </summary>
public abstract class DataFolderScope : IDisposable
{
    protected string Root { get; } = Path.Combine(Path.GetTempPath(), "mmm-tests-" + Guid.NewGuid().ToString("N"));

    protected DataFolderScope() => DataFolder.UseRoot(Root);

    /// <summary>Writes a file under <see cref="Root"/>, creating its folder, and returns its path.</summary>
    protected string Write(string relative, string contents = "")
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, contents);
        return path;
    }

    public void Dispose()
    {
        DataFolder.ResetForTests();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
