/*
 * Runs the built Example host as its own dotnet process in a fresh temp folder, feeding Script on
 * standard input. The first run must write the BepInEx cfg with its defaults; each later run reads
 * the file the test edited, so turning EnableDebugLogs on adds the debug toast line and Enabled =
 * false stops the catalog and all toasts. The folder is deleted even when an assert fails.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>J1: the start, run as a user runs it, in its own process and folder.</summary>
[Collection("plugin")]
public sealed class StartTests
{
    /// <summary>
    /// A goal of 2 Jumps, one rise, then a four-second wait so the merged progress toast is printed
    /// before input ends.
    /// </summary>
    private const string Script = "achievement Jumper Saltarín stat:Jumps=2\nstart\nstat Jumps 1\nwait 4\n";

    private static string RunExample(string folder)
    {
        var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(System.AppContext.BaseDirectory, "Example.dll") + "\"")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using var p = Process.Start(psi);
        p.StandardInput.Write(Script);
        // Closing input ends the script; reading all output before WaitForExit keeps a full output
        // pipe from blocking the child.
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void StartWritesTheDefaultsAndADisabledPluginPatchesNothing()
    {
        string folder = Directory.CreateTempSubdirectory("achievementprogress-start-").FullName;
        string cfg = Path.Combine(folder, "BepInEx", "config", "com.prideza.achievementprogress.cfg");
        try
        {
            string first = RunExample(folder);
            Assert.Contains("[Info   :AchievementProgress] [AchievementProgress] v1.1.1 cargado (solo cliente).", first);
            Assert.Contains("Catalog: 1 logros indexados (counters=1, collections=0, meta=0, binary=0).", first);
            Assert.Contains("TOAST Saltarín | +1  ·  1 / 2", first);
            Assert.DoesNotContain("[DEBUG]", first);
            Assert.Contains("Enabled = true", File.ReadAllText(cfg));

            // The next run rereads this edited file, so the change reaches the new process.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("EnableDebugLogs = false", "EnableDebugLogs = true"));
            Assert.Contains("[DEBUG] Toast: Jumper | Saltarín | +1  ·  1 / 2", RunExample(folder));

            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Enabled = true", "Enabled = false"));
            string disabled = RunExample(folder);
            Assert.Contains("[AchievementProgress] Deshabilitado en config.", disabled);
            Assert.DoesNotContain("Catalog", disabled);
            Assert.DoesNotContain("TOAST", disabled);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
