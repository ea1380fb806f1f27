/*
 * Runs the launcher executable under mono as a child process and checks its exit code, its
 * standard output and its log file. Each test instance gets its own temporary app folder, holding
 * a copy of the launcher's Debug build and the repository's stubs/TeamViewerQS.exe, and its own
 * temporary home folder, and Dispose deletes both. The cleanup tests build a fake legacy checkout
 * with MakeLegacyCheckout, pass its path base64-encoded, and then check whether the folder
 * survived and what the log says.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// Five levels up from the test output folder, which holds when the tests run from
    /// tests/AssistanceTelranor.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/.
    /// </summary>
    private static readonly string Repository = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private readonly string appDir = Directory.CreateTempSubdirectory().FullName;
    private readonly string home = Directory.CreateTempSubdirectory().FullName;

    public LauncherTests()
    {
        // The launcher's net48 Debug build must already exist, or this throws and every test fails
        // before it starts.
        foreach (var file in Directory.GetFiles(Path.Combine(Repository, "src/AssistanceTelranor.Launcher/bin/Debug/net48")))
        {
            File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)));
        }

        File.Copy(Path.Combine(Repository, "stubs/TeamViewerQS.exe"), Path.Combine(appDir, "TeamViewerQS.exe"));
    }

    public void Dispose()
    {
        Directory.Delete(appDir, true);
        Directory.Delete(home, true);
    }

    [Fact]
    public void StartRunsQuickSupportInTheAppFolder()
    {
        var output = Run(0);
        Assert.Contains("QuickSupport (stand-in) started in " + appDir, output);
    }

    [Fact]
    public void SelfTestChecksTheInstallAndStartsNothing()
    {
        var output = Run(0, "-SelfTest");
        Assert.Contains("Auto-test reussi", output);
        Assert.DoesNotContain("stand-in", output);
    }

    [Fact]
    public void SelfTestWithoutQuickSupportFailsAndLogs()
    {
        File.Delete(Path.Combine(appDir, "TeamViewerQS.exe"));
        // The slash form of the switch is passed here: without TeamViewerQS.exe the self-test must
        // exit with 1 and log the full missing path.
        Run(1, "/SelfTest");
        Assert.Contains("introuvable: " + Path.Combine(appDir, "TeamViewerQS.exe"), Log());
    }

    [Fact]
    public void PinTaskbarRunsThePinScript()
    {
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        var output = Run(0, "/PinTaskbar", "-SelfTest");
        Assert.Contains("Assistance TELRANOR.lnk", output);
    }

    [Fact]
    public void CleanupDeletesARecognisedLegacyCheckout()
    {
        var legacyDir = MakeLegacyCheckout(Path.Combine(home, "assistance-telranor"), "telranorinformatique/assistance-telranor");
        Run(0, Cleanup(legacyDir), "--wait-pid=" + EndedProcessId());
        Assert.False(Directory.Exists(legacyDir));
        Assert.Contains("Ancien dossier Assistance TELRANOR supprime", Log());
    }

    [Theory]
    [InlineData(".git", "telranorinformatique/assistance-telranor")]
    [InlineData("git", "telranorinformatique/assistance-telranor")]
    [InlineData("teamviewer.bat", "telranorinformatique/assistance-telranor")]
    [InlineData("TeamViewerQS.exe", "telranorinformatique/assistance-telranor")]
    [InlineData(null, "someone/other-tool")]
    public void CleanupKeepsAnUnrecognisedFolder(string missing, string repository)
    {
        var legacyDir = MakeLegacyCheckout(Path.Combine(home, "legacy"), repository);
        if (missing != null)
        {
            var path = Path.Combine(legacyDir, missing);
            // .git and git are created as directories and the other markers as files, so the
            // deletion follows whichever exists.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }

        Run(0, "-SelfTest", Cleanup(legacyDir), "--wait-pid=" + EndedProcessId());
        Assert.True(Directory.Exists(legacyDir));
        Assert.Contains("Nettoyage de l'ancien dossier refuse", Log());
    }

    [Fact]
    public void CleanupRefusesTheAppFolder()
    {
        // A checkout with every marker is still refused when it is the app folder itself, and the
        // launcher executable must remain.
        MakeLegacyCheckout(appDir, "telranorinformatique/assistance-telranor");
        Run(0, "-SelfTest", Cleanup(appDir));
        Assert.True(File.Exists(Path.Combine(appDir, "AssistanceTelranor.exe")));
        Assert.Contains("Nettoyage de l'ancien dossier refuse", Log());
    }

    private static string MakeLegacyCheckout(string dir, string repository)
    {
        Directory.CreateDirectory(Path.Combine(dir, ".git"));
        Directory.CreateDirectory(Path.Combine(dir, "git"));
        // This URL line carries the repository name that the theory varies.
        File.WriteAllText(Path.Combine(dir, ".git/config"), "url = https://github.com/" + repository + ".git\n");
        File.WriteAllText(Path.Combine(dir, "teamviewer.bat"), "");
        // Appending an empty string leaves the TeamViewerQS.exe already copied into appDir intact,
        // but creates an empty file in a fresh folder.
        File.AppendAllText(Path.Combine(dir, "TeamViewerQS.exe"), "");
        return dir;
    }

    private static string Cleanup(string dir)
    {
        // The path is passed as base64 of its UTF-8 bytes, for example "/tmp/x" becomes
        // "L3RtcC94".
        return "--cleanup-legacy=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(dir));
    }

    private static int EndedProcessId()
    {
        // The Unix true command exits at once, so the returned ID belongs to a process that has
        // already ended.
        using (var process = Process.Start("true"))
        {
            process.WaitForExit();
            return process.Id;
        }
    }

    private string Run(int exitCode, params string[] args)
    {
        // Only standard output is captured; the launcher's standard error is not redirected.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = appDir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(appDir, "AssistanceTelranor.exe"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // With HOME pointing at the temporary home and XDG_DATA_HOME removed, Log searches that
        // temporary home for the launcher's log file.
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_DATA_HOME");
        using (var process = Process.Start(start))
        {
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // If the exit code is wrong, the failure message shows the launcher's output and its
            // log.
            Assert.True(exitCode == process.ExitCode, output + Log());
            return output;
        }
    }

    private string Log()
    {
        var logs = Directory.GetFiles(home, "launcher-exe.log", SearchOption.AllDirectories);
        // Anything other than exactly one log file gives an empty string, so the Contains checks
        // on the log then fail.
        return logs.Length == 1 ? File.ReadAllText(logs[0]) : "";
    }
}
