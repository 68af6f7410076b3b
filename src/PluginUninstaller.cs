/*
 * Hands removal of the plug-in to Windows in one of two ways: it opens the Windows program-removal
 * page, or it runs the uninstaller from the add-ins folder through PowerShell and waits for it to
 * finish. The Revit year comes from assembly metadata and picks both the registry uninstall key
 * and the add-ins folder. Start runs only from the installed copy of the DLL. It puts the two
 * paths in front of the fixed Script as quoted PowerShell literals and passes the whole script
 * base64-encoded.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace CyteVan;

internal static class PluginUninstaller
{
    /// <summary>
    /// Start defines $PluginPath and $UninstallerPath ahead of this text. The script checks the
    /// uninstaller once a second and gives up after 25 seconds. It exits with 1 if the plug-in DLL
    /// still exists after the uninstaller closes, so a prompt that was never confirmed counts as a
    /// failure.
    /// </summary>
    internal static readonly string Script = """
        $ErrorActionPreference = 'Stop'
        $ConfirmationDeadline = (Get-Date).AddSeconds(25)

        function Confirm-Removal {
            if (Test-Path -LiteralPath $PluginPath) {
                throw 'Confirme na janela do Windows antes do fechamento automático.'
            }
        }

        try {
            $uninstaller = Start-Process -FilePath $UninstallerPath -PassThru
            while (!$uninstaller.WaitForExit(1000)) {
                if ((Get-Date) -ge $ConfirmationDeadline) { throw 'Janela do uninstaller não confirmada.' }
            }
            Confirm-Removal
        } catch {
            exit 1
        }
        """;

    /// <summary>
    /// Single throws when the assembly carries no RevitYear metadata entry, or more than one.
    /// </summary>
    private static string RevitYear => typeof(PluginUninstaller).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == string.Concat("Revit", "Year")).Value!;

    internal static bool ManagedByWindows
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(string.Concat(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\", RevitYear, "_", "BraveRex"));
            // True only when the uninstall entry exists and its WindowsInstaller value is the
            // DWORD 1; a missing key, a missing value or another value type gives false.
            return key?.GetValue("WindowsInstaller") is int installer && installer == 1;
        }
    }

    internal static void OpenWindowsUninstall()
    {
        // appwiz.cpl with /uninstall opens the Windows list of installed programs, and the user
        // picks the entry there.
        using Process? process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "appwiz.cpl"), "/uninstall")
        {
            UseShellExecute = true,
        });
        if (process == null)
        {
            throw new IOException("Não foi possível abrir a janela do Windows para desinstalar.");
        }
    }

    internal static void Start()
    {
        string app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string addins = Path.Combine(app, "Autodesk", "Revit", "Addins", RevitYear);
        string expected = Path.Combine(addins, "Galdetra", "CyteVanPlugin.dll");
        string installer = Path.Combine(addins, "uninstaller");
        string actual = Path.GetFullPath(typeof(PluginUninstaller).Assembly.Location);
        // The comparison ignores case, as Windows paths do, so a copy loaded from any other folder
        // stops here before anything is launched.
        if (!string.Equals(actual, Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(string.Concat("Este executável não é a implantação instalada: ", Path.GetDirectoryName(actual)));
        }
        if (!File.Exists(installer))
        {
            throw new IOException("Uninstaller do Windows não encontrado.");
        }

        // Wraps a value in single quotes and doubles any quote inside it, so C:\O'Neil becomes
        // 'C:\O''Neil' and stays a single PowerShell string.
        static string Literal(string value) => "'" + value.Replace("'", "''") + "'";
        string script = string.Concat("$PluginPath = ", Literal(expected), "\n$UninstallerPath = ", Literal(installer), "\n", Script);
        // -EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        using Process? process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"), string.Concat("-NoProfile -ExecutionPolicy Bypass -EncodedCommand ", encoded))
        {
            UseShellExecute = true,
        });
        if (process == null)
        {
            throw new IOException("Não foi possível iniciar a remoção segura.");
        }
    }
}
