/*
 * Writes per-user registry entries under HKEY_CURRENT_USER so Windows opens PDF files with the
 * given executable, lists it under "Open with" and among registered applications, and launches it
 * with --prewarm at logon. Apply runs its four registration steps in order inside one try block.
 * An exception in one step therefore skips the later steps and is never surfaced. Remove deletes
 * the same keys. From the keys other programs share, it deletes only this program's values. Both
 * methods swallow every exception.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Bpdf;

/// <summary>
/// Registriert bPDF fuer den aktuellen Benutzer unter Windows: PDF-Dateien auf Doppelklick und
/// unter „Öffnen mit" sowie den Start beim Anmelden (mit Vorladen).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsIntegration
{
    /// <summary>
    /// Used as the class key name and as the value name in OpenWithProgids and FileAssociations, so
    /// Remove finds its entries only while this string stays unchanged.
    /// </summary>
    private const string ProgId = "bPDF.pdf";
    /// <summary>
    /// Serves as the Run value name, the RegisteredApplications value name and the display name.
    /// </summary>
    private const string RunValueName = "bPDF";

    /// <summary>Erledigt die Einrichtung: Dateityp, „Öffnen mit", Fähigkeiten und Vorladen beim Anmelden.</summary>
    public static void Apply(string executablePath)
    {
        try
        {
            // Each step depends only on executablePath or on constants, but a throw here still
            // prevents RegisterPrewarm from running.
            RegisterFileType(executablePath);
            RegisterOpenWith(executablePath);
            RegisterCapabilities();
            RegisterPrewarm(executablePath);
        }
        catch
        {
            // Die Registrierung ist eine Komfortfunktion und darf die App nie am Start hindern.
        }
    }

    private static void RegisterFileType(string executablePath)
    {
        // CreateSubKey also opens an existing key, so calling Apply again just overwrites the same
        // values.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId);
        key.SetValue(string.Empty, "PDF-Dokument");
        using (var icon = key.CreateSubKey("DefaultIcon"))
        {
            // The ",0" suffix selects the first icon resource inside the executable.
            icon.SetValue(string.Empty, $"\"{executablePath}\",0");
        }
        using var command = key.CreateSubKey(@"shell\open\command");
        // Quoting both the path and %1 keeps paths that contain spaces as single arguments.
        // Windows replaces %1 with the path of the opened file.
        command.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"");
    }

    private static void RegisterOpenWith(string executablePath)
    {
        // This key name is fixed and does not follow the file name in executablePath.
        using var app = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\bPDF.exe");
        app.SetValue("FriendlyAppName", RunValueName);
        using (var types = app.CreateSubKey("SupportedTypes"))
        {
            // Only the value name matters here. Its empty data just lists .pdf as supported.
            types.SetValue(".pdf", string.Empty);
        }
        using (var command = app.CreateSubKey(@"shell\open\command"))
        {
            command.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"");
        }
        using var openWith = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids");
        // A value of kind None with no data registers the ProgId by its name alone, next to other
        // programs' entries.
        openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
    }

    private static void RegisterCapabilities()
    {
        using var caps = Registry.CurrentUser.CreateSubKey(@"Software\bPDF\Capabilities");
        caps.SetValue("ApplicationName", RunValueName);
        caps.SetValue("ApplicationDescription", "PDF-Dateien lokal anzeigen und Seiten bearbeiten");
        using (var fileAssoc = caps.CreateSubKey("FileAssociations"))
        {
            fileAssoc.SetValue(".pdf", ProgId);
        }
        using var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications");
        // This path must match the Capabilities key written just above, or Windows cannot find the
        // application's capabilities.
        registered.SetValue(RunValueName, @"Software\bPDF\Capabilities");
    }

    /// <summary>Startet bPDF im Hintergrund (Vorladen), sobald sich Windows anmeldet.</summary>
    private static void RegisterPrewarm(string executablePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // At logon the program starts with --prewarm instead of a file path.
        key.SetValue(RunValueName, $"\"{executablePath}\" --prewarm");
    }

    /// <summary>Entfernt die von der Einrichtung geschriebenen Einträge.</summary>
    public static void Remove()
    {
        try
        {
            // Missing keys are ignored, so Remove also works after Apply never ran or only partly
            // ran.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\bPDF.exe", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\bPDF", throwOnMissingSubKey: false);
            using (var openWith = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", writable: true))
            {
                // Only the ProgId value is ours; the key lists other programs too.
                openWith?.DeleteValue(ProgId, throwOnMissingValue: false);
            }
            using (var registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true))
            {
                registered?.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
            // Deleting this value stops the logon start, and leaves the other programs in the Run
            // key untouched.
            using var run = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            run?.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Entfernen ist nur Komfort.
        }
    }
}
