namespace MegaMudManager;

/// <summary>
/// The start-up settings Windows Forms wants before its first window. Newer SDKs generate this
/// class; on .NET Framework it has to be written out, with the same two calls.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // GDI text (TextRenderer), which is what the probes measure labels and cells with.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
