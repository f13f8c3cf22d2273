using Velopack;

namespace Bpdf;

/// <summary>
/// Einstiegspunkt: Velopack-Hooks, Windows-Registrierung, dann Vorladen oder das Hauptfenster.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's installer starts the program with --veloapp-uninstall; Run() calls the hook
        // and exits then. It must come first, before anything else touches Velopack.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => WindowsIntegration.Remove()).Run();
        WindowsIntegration.Apply(Application.ExecutablePath);
        var updates = new UpdateService();
        if (args.Contains("--prewarm"))
        {
            // Sign-in start: no window. A downloaded update is applied by Velopack at the next start.
            updates.CheckAndDownloadAsync().GetAwaiter().GetResult();
            return;
        }
        // A file path from the open command is accepted; this build holds no viewer to open it.
        Application.EnableVisualStyles();
        Application.Run(new MainForm(updates));
    }
}
