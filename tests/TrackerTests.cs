/*
 * Drives the pinned-achievements panel through Session commands and reads back what was drawn
 * (Session.Panel, Session.Drawn, Session.PanelRect) and the cfg file on disk, so each pin, unpin
 * and drag is checked on screen and as saved in PinnedAchievementIds or the custom-position keys.
 * Picking, unpinning and dragging work only in the pause menu.
 */
using System;
using System.IO;
using System.Linq;
using AchievementProgress.Config;
using AchievementProgress.Core;
using Xunit;

/// <summary>J8–J10: the pinned-achievements panel, as the engine's frame loop draws it and the mouse hits it.</summary>
[Collection("plugin")]
public sealed class TrackerTests : IDisposable
{
    /// <summary>
    /// The cfg the plug-in writes under the session's config folder; tests read it to check what
    /// was saved and edit it before a reload.
    /// </summary>
    private static readonly string Cfg = Path.Combine(Session.ConfigDir, "com.prideza.achievementprogress.cfg");
    private Session _s;

    private Session Start(params string[] achievements) => _s = Session.Started(achievements);

    public void Dispose() => _s?.Dispose();

    /// <summary>
    /// First throws if no line starts with the key, so a missing key fails the test.
    /// </summary>
    private static string CfgLine(string key) => File.ReadAllLines(Cfg).First(l => l.StartsWith(key + " = "));

    [Fact]
    public void ThePausePickerPinsUpToThreeAndTheCrossUnpins()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100", "achievement Hunter Cazador enemy:Boar=1 enemy:Deer=1",
            "achievement First Primero stat:Deaths=1", "achievement Done Hecho stat:Builds=1",
            "achievement Off Apagado stat:Builds=1", "achievement Zeta Zeta stat:Builds=5");
        ModConfig.DisabledAchievementIds.Value = "Off";
        s.Run("unlock Done", "pause on", "wait 0.2");
        Assert.Contains("Ningún logro fijado", Session.Panel);

        s.Click("+");
        // Only the achievement rows have a second line. Disabled Off is absent; locked rows come
        // in name order and the unlocked Done comes last as Completado; the collection row reads
        // 0/2 without spaces, the others 0 / N.
        var rows = Session.Drawn("LABEL").Select(Session.Text).Where(t => t.Contains('\n')).ToArray();
        Assert.Equal(new[]
        {
            "Cazador\n0/2  faltan 2", "Primero\n0 / 1  faltan 1", "Saltarín\n0 / 100  faltan 100",
            "Zeta\n0 / 5  faltan 5", "Hecho\nCompletado"
        }, rows);

        // Index 2 is the third row, Saltarín (Jumper); the pin is written to the cfg at once and
        // its block counts met goals, 0 of 1.
        s.Click("Fijar", 2);
        Assert.Contains("Logro fijado", Session.Panel);
        Assert.Contains("Saltarín  (0/1)", Session.Panel);
        Assert.Equal("PinnedAchievementIds = Jumper", CfgLine("PinnedAchievementIds"));
        s.Click("+");
        // Pinned rows leave the list, so index 0 picks Cazador and then Primero.
        s.Click("Fijar", 0);
        s.Click("+");
        s.Click("Fijar", 0);
        Assert.Equal("PinnedAchievementIds = Jumper,Hunter,First", CfgLine("PinnedAchievementIds"));
        s.Click("+");
        // At three pins, + shows the limit instead of the picker.
        Assert.Contains("Máximo 3 logros", Session.Panel);
        Assert.DoesNotContain("Elegir logro", Session.Panel);

        // × at index 1 unpins the second pin, Hunter, keeping the others in order.
        s.Click("×", 1);
        Assert.Contains("Logro quitado", Session.Panel);
        Assert.Equal("PinnedAchievementIds = Jumper,First", CfgLine("PinnedAchievementIds"));
    }

    [Fact]
    public void PinsAreReadFromTheCfgCappedAtThreeAndDroppedWhenUnknownUnlockedOrDisabled()
    {
        var s = Start("achievement A Alfa stat:Jumps=100", "achievement B Beta stat:Jumps=100", "achievement C Gamma stat:Jumps=100");
        File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace(CfgLine("PinnedAchievementIds"), "PinnedAchievementIds = a;A, Ghost b c"));
        s.Run("reload");
        // The ids split on ;, comma and space; A is dropped as a duplicate of a regardless of
        // case, and the cap of three cuts c.
        Assert.Equal(new[] { "a", "Ghost", "b" }, PinnedAchievements.Ids);
        s.Run("wait 0.5");
        // After a pass the unknown Ghost is pruned and the rest saved back comma-joined.
        Assert.Equal("PinnedAchievementIds = a,b", CfgLine("PinnedAchievementIds"));

        s.Run("unlock A", "wait 0.5");
        // An unlocked pin, then a disabled one, is dropped on the next pass.
        Assert.Equal(new[] { "b" }, PinnedAchievements.Ids);
        ModConfig.DisabledAchievementIds.Value = "B";
        s.Run("wait 0.5");
        Assert.Empty(PinnedAchievements.Ids);
    }

    [Fact]
    public void PinnedBlocksShowTheirCountsAndPendingGoals()
    {
        string big = "achievement Big Enciclopedia";
        for (int i = 1; i <= 10; i++) big += " pickup:I" + i + "=1";
        var s = Start(big, "achievement Jumper Saltarín stat:Jumps=100 stat:Deaths=1", "achievement First Primero stat:Deaths=1",
            "achievement Second Segundo stat:Builds=1", "achievement Master Maestro meta:First meta:Second");
        ModConfig.PinnedAchievementIds.Value = "Big,Jumper,Master";
        s.Run("pickup I1", "stat Jumps 3", "unlock First", "wait 0.5");
        string panel = Session.Panel;
        // Collection blocks list at most eight pending entries, then …y N más (9 pending → 1 más);
        // Jumper shows Jumps with its count and Deaths, a goal of 1, bare; Master names its
        // missing meta goal.
        Assert.Contains("Enciclopedia  (1/10)\n• I2\n• I3\n• I4\n• I5\n• I6\n• I7\n• I8\n• I9\n…y 1 más\n", panel);
        Assert.Contains("Saltarín  (0/2)\n• Jumps  3/100\n• Deaths\n", panel);
        Assert.Contains("Maestro  (1/2)\n• Segundo", panel);

        // In the pause menu the overflowing body's scrollbar takes its click; the panel doesn't start a drag.
        s.Run("pause on", "wait 0.2");
        var r = Session.PanelRect;
        float header = Session.Drawn("LABEL").First(d => Session.Text(d).StartsWith("Enciclopedia")).Rect.y;
        // The click lands 16 px in from the right and 52 px up from the bottom, on the scrollbar;
        // the header's y falling shows the body scrolled, and the unchanged rect shows no drag
        // began.
        s.Run($"click {r.xMax - 16} {r.yMax - 52}");
        Assert.True(Session.Drawn("LABEL").First(d => Session.Text(d).StartsWith("Enciclopedia")).Rect.y < header);
        Assert.Equal(r, Session.PanelRect);
    }

    [Fact]
    public void ExplorationShowsItsDirectionsTowardTheEdgeAndTheNoMapModifier()
    {
        const string Goals = " stat:ReachedNorth=1 stat:ReachedSouth=1 stat:ReachedEast=1 stat:ReachedWest=1";
        var s = Start("achievement ExploreNSEW Explorador" + Goals, "achievement ExploreNSEWNoMap Sin_mapa" + Goals);
        ModConfig.PinnedAchievementIds.Value = "ExploreNSEW,ExploreNSEWNoMap";
        s.Run("move 5175 -7245", "wait 0.5");
        // Each direction is the distance over 10350, the edge that gives W100% below: 5175 → E50%,
        // −7245 → S70%; the opposite directions stay 0%.
        Assert.Contains("Explorador  (0/4)\nN0%  S70%  E50%  W0%\nSin_mapa", Session.Panel);
        Assert.Contains("Sin_mapa  (0/4)\nN0%  S70%  E50%  W0%\n• Requiere modificador: Sin mapa", Session.Panel);
        Assert.DoesNotContain("…y", Session.Panel);
        s.Run("stat ReachedSouth 1", "move -10350 0", "wait 0.5");
        // A reached direction leaves the line, and the new position replaces the old percentages.
        Assert.Contains("Explorador  (1/4)\nN0%  E0%  W100%\n", Session.Panel);

        s.Dispose();
        // A session started with nomap shows no modifier line for the NoMap achievement.
        _s = new Session("nomap", "achievement ExploreNSEWNoMap Sin_mapa" + Goals, "start");
        ModConfig.PinnedAchievementIds.Value = "ExploreNSEWNoMap";
        _s.Run("wait 0.5");
        Assert.Contains("Sin_mapa  (0/4)", Session.Panel);
        Assert.DoesNotContain("Requiere modificador", Session.Panel);
    }

    [Fact]
    public void OutsideThePauseMenuThePanelOnlyDrawsHidesUnderOverlaysAndKeepsItsLinesWhileTheHudIsHidden()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100");
        ModConfig.PinnedAchievementIds.Value = "Jumper";
        s.Run("wait 0.5");
        var r = Session.PanelRect;
        Assert.Contains("• Jumps  0/100", Session.Panel);
        Assert.DoesNotContain("×", Session.Panel);
        s.Run($"drag {r.x + 50} {r.y + 10} {r.x - 300} {r.y + 300}");
        Assert.Equal(r, Session.PanelRect);
        Assert.False(ModConfig.IndicatorUseCustomPosition.Value);

        foreach (var overlay in new[] { "inventory", "map", "chat", "store", "text" })
        {
            s.Run($"overlay {overlay} on");
            Assert.Empty(Session.Panel);
            s.Run($"overlay {overlay} off");
            Assert.Contains("Saltarín", Session.Panel);
        }
        ModConfig.IndicatorAutoHideOverlays.Value = false;
        s.Run("overlay map on");
        Assert.Contains("Saltarín", Session.Panel);

        s.Run("hud hidden", "stat Jumps 5", "wait 1");
        // While the HUD is hidden the panel keeps its last lines, 0/100, though Jumps rose to 5;
        // it updates once shown.
        Assert.Contains("• Jumps  0/100", Session.Panel);
        s.Run("hud shown", "wait 0.5");
        Assert.Contains("• Jumps  5/100", Session.Panel);
    }

    [Fact]
    public void TheAnchorWidthAndOffsetsPlaceThePanel()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100");
        ModConfig.PinnedAchievementIds.Value = "Jumper";
        ModConfig.IndicatorWidth.Value = 200f;
        ModConfig.IndicatorOffsetX.Value = 10f;
        ModConfig.IndicatorOffsetY.Value = 20f;
        s.Run("wait 0.5");
        float h = Session.PanelRect.height;
        Assert.Equal(200f, Session.PanelRect.width);
        // x = (1920 − 200) / 2 + 10 = 870, centred plus the X offset. Below, offsets push in from
        // the edges: TopRight x = 1920 − 200 − 10 = 1710, bottom y = 1080 − 20 − h.
        Assert.Equal((870f, 117.2f), (Session.PanelRect.x, (float)Math.Round(Session.PanelRect.y, 1)));
        foreach (var (anchor, x, y) in new[]
        {
            ("TopLeft", 10f, 20f), ("TopRight", 1710f, 20f), ("BottomLeft", 10f, 1060f - h),
            ("BottomRight", 1710f, 1060f - h), ("Middle", 870f, 128f)
        })
        {
            ModConfig.IndicatorAnchor.Value = anchor;
            s.Run("wait 0.1");
            Assert.Equal((x, y), (Session.PanelRect.x, Session.PanelRect.y));
        }
        ModConfig.IndicatorAnchor.Value = "BelowHotbar";
        s.Run("hotbar 100 40 400 60");
        // Centred under the hotbar rect: x = 100 + (400 − 200) / 2 + 10 = 210, y = 40 + 60 + 20 =
        // 120.
        Assert.Equal((210f, 120f), (Session.PanelRect.x, Session.PanelRect.y));
    }

    [Fact]
    public void DraggingInThePauseMenuSavesTheSpotWhichTheCfgRestoresAndResetReturnsToTheAnchor()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100");
        s.Run("pause on", "wait 0.2");
        var anchor = Session.PanelRect;
        s.Run($"drag {anchor.x + 100} {anchor.y + 10} {anchor.x - 300} {anchor.y + 310}");
        // The panel moves by the pointer's travel, −400 and +300, and the saved norm is that x
        // over the 1920 screen width.
        Assert.Equal((anchor.x - 400, anchor.y + 300), (Session.PanelRect.x, Session.PanelRect.y));
        Assert.Equal("IndicatorUseCustomPosition = true", CfgLine("IndicatorUseCustomPosition"));
        Assert.Equal((anchor.x - 400) / 1920f, ModConfig.IndicatorCustomNormX.Value);

        s.Click("Restablecer posición");
        Assert.Equal(anchor, Session.PanelRect);
        Assert.Equal("IndicatorUseCustomPosition = false", CfgLine("IndicatorUseCustomPosition"));

        File.WriteAllText(Cfg, File.ReadAllText(Cfg)
            .Replace("IndicatorUseCustomPosition = false", "IndicatorUseCustomPosition = true")
            .Replace(CfgLine("IndicatorCustomNormX"), "IndicatorCustomNormX = 0.25")
            .Replace(CfgLine("IndicatorCustomNormY"), "IndicatorCustomNormY = 0.5"));
        s.Run("reload");
        // The restored spot is the norms times the screen: 0.25 × 1920 = 480, 0.5 × 1080 = 540.
        Assert.Equal((480f, 540f), (Session.PanelRect.x, Session.PanelRect.y));
    }

    [Fact]
    public void APressWithoutMovementSavesNothingAndADragStaysOnTheScreen()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100");
        s.Run("pause on", "wait 0.2");
        var r = Session.PanelRect;
        s.Run($"drag {r.x + 100} {r.y + 10} {r.x + 100} {r.y + 10}");
        Assert.False(ModConfig.IndicatorUseCustomPosition.Value);
        Assert.Equal(r, Session.PanelRect);

        s.Run($"drag {r.x + 100} {r.y + 10} -500 -500");
        // A drag far off the screen stops at an 8 px margin, and that spot is saved as 8 / 1920.
        Assert.Equal((8f, 8f), (Session.PanelRect.x, Session.PanelRect.y));
        Assert.Equal(8f / 1920f, ModConfig.IndicatorCustomNormX.Value);
    }
}
