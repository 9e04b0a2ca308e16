using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AchievementProgress.Config;
using BepInEx;
using UnityEngine;
using Xunit;

/// <summary>Harmony patches are global to the process, so every test runs in this one collection.</summary>
[CollectionDefinition("plugin", DisableParallelization = true)]
public sealed class PluginCollection { }

/// <summary>
/// A game session on the example host, in this process, its output captured. The host's loader starts the
/// plug-in once, at the first "start"; each session puts the plug-in's settings back to their defaults.
/// </summary>
public sealed class Session : IDisposable
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "achievementprogress-tests-" + Environment.ProcessId);
    private static Dictionary<FieldInfo, object> _defaults;
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly Host _host = new Host();

    public Session(params string[] lines)
    {
        Paths.ConfigPath = ConfigDir;
        Console.SetOut(_out);
        Run(lines);
    }

    /// <summary>A session whose world holds those achievements, started.</summary>
    public static Session Started(params string[] achievements)
    {
        var s = new Session(achievements);
        s.Run("start");
        return s;
    }

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int from = _out.GetStringBuilder().Length;
        foreach (var line in lines)
        {
            _host.Run(line);
            if (_defaults == null && ModConfig.Enabled != null)
                _defaults = typeof(ModConfig).GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(f => f, Value);
        }
        return _out.ToString().Substring(from);
    }

    /// <summary>Clicks the middle of the button the panel drew last frame with that text.</summary>
    public string Click(string button, int index = 0)
    {
        var r = Drawn("BUTTON").Where(d => Text(d) == button).ElementAt(index).Rect;
        return Run(FormattableString.Invariant($"click {r.x + r.width / 2} {r.y + r.height / 2}"));
    }

    public static IEnumerable<GUI.Drawn> Drawn(string kind) => GUI.LastFrame.Where(d => d.Kind == kind);
    public static string Text(GUI.Drawn d) => Regex.Replace(d.Text, "<[^>]+>", "");
    public static string Panel => string.Join("\n", GUI.LastFrame.Select(Text));
    /// <summary>The panel's outer box in the last frame.</summary>
    public static Rect PanelRect => Drawn("BOX").First().Rect;

    public void Dispose()
    {
        Console.SetOut(_console);
        foreach (var kv in _defaults ?? new Dictionary<FieldInfo, object>())
            kv.Key.FieldType.GetProperty("Value").SetValue(kv.Key.GetValue(null), kv.Value);
    }

    private static object Value(FieldInfo f) => f.FieldType.GetProperty("Value").GetValue(f.GetValue(null));
}
