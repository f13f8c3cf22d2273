using Microsoft.Win32;
using Xunit;

namespace Bpdf.Tests;

/// <summary>
/// Runs against HKCU (under Mono its emulation in ~/.mono/registry). Mono refuses the None
/// value of "Open with", so the Apply test checks only the keys written before it.
/// </summary>
public class WindowsIntegrationTests : IDisposable
{
    private const string Exe = @"C:\Programme\bPDF\bPDF.exe";
    private const string OpenCommand = "\"" + Exe + "\" \"%1\"";

    private static string? Default(string key) =>
        Registry.CurrentUser.OpenSubKey(key)?.GetValue(string.Empty) as string;

    public void Dispose() => WindowsIntegration.Remove();

    [Fact]
    public void ApplyRegistersFileTypeAndOpenWith()
    {
        WindowsIntegration.Apply(Exe);

        Assert.Equal("PDF-Dokument", Default(@"Software\Classes\bPDF.pdf"));
        Assert.Equal("\"" + Exe + "\",0", Default(@"Software\Classes\bPDF.pdf\DefaultIcon"));
        Assert.Equal(OpenCommand, Default(@"Software\Classes\bPDF.pdf\shell\open\command"));
        using var app = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\bPDF.exe");
        Assert.Equal("bPDF", app!.GetValue("FriendlyAppName"));
        Assert.Contains(".pdf", app.OpenSubKey("SupportedTypes")!.GetValueNames());
        Assert.Equal(OpenCommand, Default(@"Software\Classes\Applications\bPDF.exe\shell\open\command"));
    }

    [Fact]
    public void RemoveDeletesTheEntriesAndMayRunAgain()
    {
        WindowsIntegration.Remove();
        WindowsIntegration.Apply(Exe);
        // Mono refuses the None value Apply writes here, so the test puts it in place itself.
        const string OpenWith = @"Software\Classes\.pdf\OpenWithProgids";
        using (var openWith = Registry.CurrentUser.CreateSubKey(OpenWith))
        {
            openWith.SetValue("bPDF.pdf", string.Empty);
        }

        WindowsIntegration.Remove();
        WindowsIntegration.Remove();

        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\bPDF.pdf"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications\bPDF.exe"));
        Assert.DoesNotContain("bPDF.pdf", Registry.CurrentUser.OpenSubKey(OpenWith)!.GetValueNames());
    }
}
