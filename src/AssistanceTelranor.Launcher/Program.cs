/*
 * Runs a PowerShell script stored inside the executable, after first setting the process's taskbar
 * identity and, when asked, starting a background deletion of an older install folder. A
 * -PinTaskbar or /PinTaskbar argument selects the pinning script; otherwise the main script runs,
 * and -SelfTest is forwarded to it as a switch. The script runs in-process on the main STA thread,
 * and its errors become an exception. Main catches that exception, logs it under local app data,
 * shows it in a message box outside self-test and pin modes, and returns 1. Main returns 0 on
 * success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    private const string AppUserModelId = "Telranor.Assistance";
    private const string MainScriptName = "AssistanceTelranor.ps1";
    /// <summary>
    /// Resource names must match the manifest names exactly; a mismatch makes ReadEmbeddedScript
    /// throw, and the launcher exits with 1.
    /// </summary>
    private const string MainScriptResourceName = "Telranor.Assistance.AssistanceTelranor.ps1";
    private const string PinScriptName = "Pin-TaskbarShortcut.ps1";
    private const string PinScriptResourceName = "Telranor.Assistance.PinTaskbarShortcut.ps1";

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which TrySetAppUserModelId
    /// swallows.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Set before anything else so that the error dialog and any window the script opens are
        // grouped under this identity.
        TrySetAppUserModelId();

        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        // Sits outside the try because it catches and logs its own failures; the cleanup thread is
        // a background thread, so it is stopped once Main returns.
        TryStartLegacyCleanup(args, appDir);
        var pinTaskbar = args.Any(IsPinTaskbarArg);
        var scriptName = pinTaskbar ? PinScriptName : MainScriptName;
        var resourceName = pinTaskbar ? PinScriptResourceName : MainScriptResourceName;

        try
        {
            // Relative paths used by the process then resolve against the executable's folder
            // rather than the caller's working directory.
            Directory.SetCurrentDirectory(appDir);

            var scriptContent = ReadEmbeddedScript(resourceName);

            return RunPowerShellScript(scriptContent, scriptName, appDir, args);
        }
        catch (Exception ex)
        {
            LogError(ex.ToString());
            // Self-test and pin runs are meant to be silent, so the error is only logged in those
            // modes.
            if (!args.Any(IsSelfTestArg) && !args.Any(IsPinTaskbarArg))
            {
                ShowError(ex.Message);
            }
            return 1;
        }
    }

    private static string ReadEmbeddedScript(string resourceName)
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            // GetManifestResourceStream returns null for an unknown name instead of throwing.
            if (stream == null)
            {
                throw new InvalidOperationException("La ressource interne " + resourceName + " est introuvable.");
            }

            // UTF-8 is the fallback encoding; the true flag lets a byte order mark override it.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }
    }

    private static void TrySetAppUserModelId()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch
        {
        }
    }

    private static int RunPowerShellScript(string scriptContent, string scriptName, string appDir, string[] args)
    {
        using (var runspace = RunspaceFactory.CreateRunspace())
        {
            // STA plus UseCurrentThread makes the script execute on Main's STAThread, which
            // Windows Forms and COM calls inside the script require.
            runspace.ApartmentState = ApartmentState.STA;
            runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
            runspace.Open();
            // The PowerShell location is tracked separately from the process working directory, so
            // it is set again here.
            runspace.SessionStateProxy.Path.SetLocation(appDir);
            runspace.SessionStateProxy.SetVariable("TelranorAppDir", appDir);
            runspace.SessionStateProxy.SetVariable("TelranorEmbeddedScript", scriptContent);
            runspace.SessionStateProxy.SetVariable("TelranorEmbeddedScriptName", scriptName);

            using (var powerShell = PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddScript(scriptContent);

                // Only the self-test switch reaches the script; every other argument, including
                // the cleanup ones, is not passed on.
                foreach (var argument in args)
                {
                    if (!IsPinTaskbarArg(argument) && IsSelfTestArg(argument))
                    {
                        powerShell.AddParameter("SelfTest", true);
                    }
                }

                powerShell.Invoke();

                // HadErrors also reports non-terminating errors, which Invoke does not throw for.
                // They are joined into one exception so that Main logs them and returns 1.
                // Terminating errors already throw from Invoke itself.
                if (powerShell.HadErrors)
                {
                    var errors = new StringBuilder();
                    foreach (var error in powerShell.Streams.Error)
                    {
                        errors.AppendLine(error.ToString());
                    }

                    throw new InvalidOperationException(errors.ToString().Trim());
                }
            }
        }

        return 0;
    }

    private static void TryStartLegacyCleanup(string[] args, string appDir)
    {
        var encodedDir = GetArgumentValue(args, "--cleanup-legacy=");
        if (string.IsNullOrWhiteSpace(encodedDir))
        {
            return;
        }

        try
        {
            // The path arrives as Base64 of UTF-8 text; malformed Base64 throws FormatException,
            // which is logged below.
            var legacyDir = Encoding.UTF8.GetString(Convert.FromBase64String(encodedDir));
            var normalizedLegacyDir = Path.GetFullPath(legacyDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var normalizedAppDir = Path.GetFullPath(appDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Refuses to delete the running application's own folder or any folder that does not
            // match every legacy-checkout marker. Trailing separators are trimmed first so that
            // "C:\X\" and "C:\X" compare equal.
            if (string.Equals(normalizedLegacyDir, normalizedAppDir, StringComparison.OrdinalIgnoreCase)
                || !IsLegacyCheckoutDirectory(normalizedLegacyDir))
            {
                LogError("Nettoyage de l'ancien dossier refuse: chemin non reconnu.");
                return;
            }

            int processId;
            // A missing or non-numeric value leaves processId at 0, which skips the wait in
            // CleanupLegacyDirectory.
            int.TryParse(GetArgumentValue(args, "--wait-pid="), out processId);
            var worker = new Thread(delegate()
            {
                CleanupLegacyDirectory(normalizedLegacyDir, processId);
            });
            worker.IsBackground = true;
            worker.Name = "TelranorLegacyCleanup";
            worker.Start();
        }
        catch (Exception ex)
        {
            LogError("Initialisation du nettoyage impossible: " + ex);
        }
    }

    /// <summary>
    /// Returns the text after the first argument that starts with the prefix, ignoring case, so
    /// "--wait-pid=1234" yields "1234". It returns null when no argument matches.
    /// </summary>
    private static string GetArgumentValue(string[] args, string prefix)
    {
        var value = args.FirstOrDefault(delegate(string arg)
        {
            return arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        });

        if (value != null)
        {
            return value.Substring(prefix.Length);
        }

        return null;
    }

    private static bool IsLegacyCheckoutDirectory(string directory)
    {
        // A folder qualifies only if all four entries exist, .git/config exists, and that config
        // mentions the expected repository URL. Any read failure counts as not qualifying.
        if (string.IsNullOrWhiteSpace(directory)
            || !Directory.Exists(Path.Combine(directory, ".git"))
            || !Directory.Exists(Path.Combine(directory, "git"))
            || !File.Exists(Path.Combine(directory, "teamviewer.bat"))
            || !File.Exists(Path.Combine(directory, "TeamViewerQS.exe")))
        {
            return false;
        }

        var gitConfig = Path.Combine(directory, ".git", "config");
        if (!File.Exists(gitConfig))
        {
            return false;
        }

        try
        {
            return File.ReadAllText(gitConfig).IndexOf("github.com/telranorinformatique/assistance-telranor", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    private static void CleanupLegacyDirectory(string legacyDir, int processId)
    {
        try
        {
            if (processId > 0)
            {
                try
                {
                    using (var process = Process.GetProcessById(processId))
                    {
                        // Waits at most 30 seconds; after a timeout the deletion is still
                        // attempted.
                        process.WaitForExit(30000);
                    }
                }
                catch (ArgumentException)
                {
                }
            }

            // Up to 20 attempts 1.5 seconds apart, about 30 seconds in total, to outlast files
            // still locked by the exiting process. Only IO and access errors are retried; anything
            // else ends the loop through the outer catch.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    Directory.Delete(legacyDir, true);
                    // The shared log file also records the successful outcome.
                    LogError("Ancien dossier Assistance TELRANOR supprime: " + legacyDir);
                    return;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                Thread.Sleep(1500);
            }

            LogError("L'ancien dossier Assistance TELRANOR n'a pas pu etre supprime: " + legacyDir);
        }
        catch (Exception ex)
        {
            LogError("Nettoyage de l'ancien dossier impossible: " + ex);
        }
    }

    private static bool IsSelfTestArg(string arg)
    {
        return string.Equals(arg, "-SelfTest", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/SelfTest", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPinTaskbarArg(string arg)
    {
        return string.Equals(arg, "-PinTaskbar", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/PinTaskbar", StringComparison.OrdinalIgnoreCase);
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, "Assistance TELRANOR", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static void LogError(string message)
    {
        try
        {
            // Writes to a per-user folder under local application data, which is created if it
            // does not exist yet.
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telranor\\Assistance\\Logs");
            Directory.CreateDirectory(logDir);
            var path = Path.Combine(logDir, "launcher-exe.log");
            // Each line is prefixed with a UTC timestamp in the universal sortable "u" format.
            File.AppendAllText(path, DateTime.UtcNow.ToString("u") + " " + message + Environment.NewLine);
        }
        catch
        {
        }
    }
}
