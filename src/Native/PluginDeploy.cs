using System.Diagnostics;
using System.Security.Cryptography;
using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>Copies this manager's embedded plugin DLLs into the <c>Plugins</c>
/// folder beside MegaMUD's exe.</summary>
public static class PluginDeploy
{
    public enum Result { Deployed, UpToDate, Failed, Skipped }

    public static Result Ensure(string megaMudExePath)
        => EnsureCore(megaMudExePath, "mmmgr.dll", "mmmgr");

    public static Result EnsureMmpBridge(string megaMudExePath)
        => EnsureCore(megaMudExePath, "mmcm_bridge.dll", "mmcm_bridge");

    private static Result EnsureCore(string megaMudExePath, string resource, string folder)
    {
        if (string.IsNullOrWhiteSpace(megaMudExePath) || !File.Exists(megaMudExePath))
            return Result.Skipped;

        // MegaMUD 2.0 is left alone.
        try
        {
            var version = FileVersionInfo.GetVersionInfo(megaMudExePath);
            // Only 2.0x versions are skipped; 2.1 and later, and any other major version, are
            // deployed to.
            if (version.FileMajorPart == 2 && version.FileMinorPart is >= 0 and < 1)
                return Result.Skipped;
        }
        catch { /* unreadable target: fall through to the attempt */ }

        var bytes = LoadEmbedded(resource);
        if (bytes is null)
        {
            Log.Warn(resource + " is not embedded in this build", "plugin");
            return Result.Failed;
        }

        // Each DLL gets its own subfolder under Plugins, named by the folder argument.
        var dir = Path.Combine(Path.GetDirectoryName(megaMudExePath)!, "Plugins", folder);
        var dest = Path.Combine(dir, resource);

        try
        {
            // Matching contents return UpToDate without writing, so an unchanged DLL that is
            // loaded is never disturbed.
            if (File.Exists(dest) && SameBytes(dest, bytes))
                return Result.UpToDate;

            Directory.CreateDirectory(dir);
            WriteSwap(dest, bytes);
            Log.Info("Deployed " + resource + " to " + dest, "plugin");
            return Result.Deployed;
        }
        catch (Exception ex)
        {
            Log.Warn("Could not deploy " + resource + ": " + ex.Message, "plugin");
            return Result.Failed;
        }
    }

    private static byte[]? LoadEmbedded(string resource)
    {
        using var stream = typeof(PluginDeploy).Assembly.GetManifestResourceStream(resource);
        if (stream is null) return null;

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static bool SameBytes(string path, byte[] want)
    {
        try
        {
            // Any read failure counts as different, so the copy is attempted and its error
            // reported there.
            var have = SHA256.HashData(File.ReadAllBytes(path));
            var need = SHA256.HashData(want);
            return have.AsSpan().SequenceEqual(need);
        }
        catch { return false; }
    }

    /// <summary>Write next to then swap, so a crash mid-write never leaves a half
    /// DLL. If the old one is loaded it cannot be deleted, so it is renamed aside,
    /// which Windows allows; the stale copy is deleted on a later deploy.</summary>
    private static void WriteSwap(string dest, byte[] bytes)
    {
        // The whole file lands in .new first; dest is only replaced once the write has finished.
        var tmp = dest + ".new";
        File.WriteAllBytes(tmp, bytes);

        if (File.Exists(dest))
        {
            try
            {
                File.Delete(dest);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                var old = dest + ".old";
                // A leftover .old from an earlier deploy is cleared first, since File.Move throws
                // if the target exists.
                try { File.Delete(old); } catch { }
                File.Move(dest, old);
            }
        }

        // Throws if dest could be neither deleted nor renamed aside; EnsureCore reports that as
        // Failed.
        File.Move(tmp, dest);
    }
}
