/*
 * Each test starts a Session with scripted achievements, feeds game events (stat rises, collection
 * entries, unlocks, banners, waits) and counts the TOAST lines it prints. Counter rises are held
 * and merged until a cooldown passes, collection entries toast at once, and ModConfig switches set
 * mid-test change what shows; since those settings are static, the shared collection keeps these
 * tests from running beside the other plug-in tests.
 */
using System;
using System.Text.RegularExpressions;
using AchievementProgress.Config;
using Xunit;

/// <summary>J2–J6: progress toasts, unlock toasts and the banner, through the game's calls as the host makes them.</summary>
[Collection("plugin")]
public sealed class ToastTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can close whichever session the test built, including those made with new
    /// Session rather than Start.
    /// </summary>
    private Session _s;

    private Session Start(params string[] achievements) => _s = Session.Started(achievements);

    public void Dispose() => _s?.Dispose();

    /// <summary>
    /// Multiline makes ^ match at each line start, so only lines beginning with TOAST count, not a
    /// name that merely contains it.
    /// </summary>
    private static int Toasts(string output) => Regex.Matches(output, "^TOAST", RegexOptions.Multiline).Count;

    [Fact]
    public void CounterRisesMergeIntoOneToastAfterTheCooldownWithoutALogLine()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100");
        string early = s.Run("stat Jumps 1", "stat Jumps 1", "stat Jumps 1", "wait 2");
        Assert.Equal(0, Toasts(early));
        // The three rises merge: nothing by 2 s, one +3 toast by 3.5 s, so the counter cooldown
        // ends between those times.
        string later = s.Run("wait 1.5");
        Assert.Contains("TOAST Saltarín | +3  ·  3 / 100", later);
        Assert.Equal(1, Toasts(later));
        Assert.DoesNotContain("LOG", early + later);
    }

    [Fact]
    public void SailRisesUnderOneAreSkippedAndTheRestMergeOverTheSailCooldown()
    {
        var s = Start("achievement GrindSail Marinero stat:DistanceSail=1000");
        // A lone rise of 0.5 is under one, so even 11 s later nothing shows.
        Assert.Equal(0, Toasts(s.Run("stat DistanceSail 0.5", "wait 11")));
        Assert.Equal(0, Toasts(s.Run("stat DistanceSail 0.7", "stat DistanceSail 3", "wait 5")));
        // The skipped rises are not lost: 0.5 + 0.7 + 3 = 4.2 shows as +4 · 4 / 1000 against a
        // baseline of 0, and only between 5 and 11 s after the rises.
        Assert.Contains("TOAST Marinero | +4  ·  4 / 1000", s.Run("wait 6"));
    }

    [Fact]
    public void CooldownsHaveFloorsOfATenthAndOfOneSecondForSails()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100", "achievement GrindSail Marinero stat:DistanceSail=1000");
        ModConfig.SpamCooldownSeconds.Value = 0f;
        ModConfig.SailCooldownSeconds.Value = 0f;
        Assert.Equal(0, Toasts(s.Run("stat Jumps 1", "stat DistanceSail 2")));
        // With both cooldowns set to 0 the floors hold: the Jumps rise toasts within 0.15 s, the
        // sail rise only after its one-second floor.
        string tenth = s.Run("wait 0.15");
        Assert.Contains("TOAST Saltarín | +1  ·  1 / 100", tenth);
        Assert.DoesNotContain("Marinero", tenth);
        Assert.Contains("TOAST Marinero | +2  ·  2 / 1000", s.Run("wait 1"));
    }

    [Fact]
    public void ProgressBeforeTheStartIsOnlyTheBaseline()
    {
        var s = new Session("achievement Jumper Saltarín stat:Jumps=100", "setstat Jumps 50");
        _s = s;
        s.Run("start");
        // The 50 set before start is taken as the baseline, so the next rise shows +1 · 51 / 100
        // rather than +51.
        Assert.Contains("TOAST Saltarín | +1  ·  51 / 100", s.Run("stat Jumps 1", "wait 3.5"));
    }

    [Fact]
    public void EachNewCollectionEntryShowsAtOnceAndARepeatShowsNothing()
    {
        var s = Start("achievement Hunter Cazador enemy:Boar=1 enemy:Deer=1 enemy:Neck=1");
        // Collection entries toast without any wait; a repeat of the same entry adds nothing and
        // shows nothing.
        Assert.Contains("TOAST Cazador | +1  ·  1 / 3", s.Run("enemy Boar"));
        Assert.Equal(0, Toasts(s.Run("enemy Boar")));
        Assert.Contains("TOAST Cazador | +1  ·  2 / 3", s.Run("enemy Deer"));
    }

    [Fact]
    public void EveryChannelAndSeveralOneStatGoalsCountAsCollections()
    {
        // Each achievement has two goals of one channel; Firsts has two stat goals of 1, which
        // also counts as a collection, so Deaths 1 toasts without a wait.
        var s = Start(
            "achievement Pick Recolector pickup:Wood=1 pickup:Stone=1",
            "achievement Craft Artesano craft:Club=1 craft:Torch=1",
            "achievement Eat Gourmet eat:Honey=1 eat:Bread=1",
            "achievement Field Campo pickable:Berry=1 pickable:Mushroom=1",
            "achievement Build Constructor piece:Wall=1 piece:Door=1",
            "achievement Firsts Primeros stat:Deaths=1 stat:Builds=1");
        string output = s.Run("pickup Wood", "craft Club", "eat Honey", "pickable Berry", "piece Wall", "stat Deaths 1");
        foreach (var name in new[] { "Recolector", "Artesano", "Gourmet", "Campo", "Constructor", "Primeros" })
            Assert.Contains("TOAST " + name + " | +1  ·  1 / 2", output);
    }

    [Fact]
    public void SpamIdsAndCollectionsOfMoreThanEightGoalsAreMerged()
    {
        string nine = "achievement Big Enciclopedia";
        // Nine pickup goals, one over eight, so Big is merged like a counter, while Eight with
        // exactly eight still toasts each entry.
        for (int i = 1; i <= 9; i++) nine += " pickup:Item" + i + "=1";
        // KillAllCreatures is merged by its id alone, though it has only two goals.
        var s = Start(nine, "achievement KillAllCreatures Exterminador enemy:Boar=1 enemy:Deer=1",
            "achievement Eight Ocho pickup:Item1=1 pickup:Item2=1 pickup:Item3=1 pickup:Item4=1 pickup:Item5=1 pickup:Item6=1 pickup:Item7=1 pickup:Item8=1");
        string now = s.Run("pickup Item1", "pickup Item2", "enemy Boar", "enemy Deer");
        Assert.Contains("TOAST Ocho | +1  ·  1 / 8", now);
        Assert.DoesNotContain("Enciclopedia", now);
        Assert.DoesNotContain("Exterminador", now);
        string merged = s.Run("wait 3.5");
        Assert.Contains("TOAST Enciclopedia | +2  ·  2 / 9", merged);
        Assert.Contains("TOAST Exterminador | +2  ·  2 / 2", merged);
    }

    [Fact]
    public void AchievementsAreClassifiedByTheirGoals()
    {
        _s = new Session(
            "achievement Counter Contador stat:Jumps=1 stat:Deaths=50",
            "achievement Ones Unos stat:Jumps=1 stat:Deaths=1",
            "achievement Dicts Dicts enemy:Boar=1 pickup:Wood=1",
            "achievement One Uno enemy:Boar=1",
            "achievement Meta Meta meta:One");
        // Counter has a goal above 1; Ones (only stat goals of 1) and Dicts (several goals) are
        // collections; One, with a single goal, is binary.
        Assert.Contains("Catalog: 5 logros indexados (counters=1, collections=2, meta=1, binary=1).", _s.Run("start"));
    }

    [Fact]
    public void AnUnlockMovesMetaAchievementsAndBinaryUnlocksToastOnlyWhenEnabled()
    {
        var s = Start("achievement First Primero stat:Deaths=1", "achievement Second Segundo stat:Builds=1",
            "achievement Master Maestro meta:First meta:Second");
        string unlock = s.Run("unlock First");
        Assert.Contains("LOG Primero: Achievement unlocked", unlock);
        Assert.Contains("TOAST Maestro | +1  ·  1 / 2", unlock);
        // No 1 / 1 toast for First: binary unlock toasts stay off until enabled below.
        Assert.DoesNotContain("1 / 1", unlock);

        ModConfig.EnableBinaryUnlockToasts.Value = true;
        string binary = s.Run("unlock Second");
        Assert.Contains("TOAST Segundo | +1  ·  1 / 1", binary);
        Assert.Contains("TOAST Maestro | +1  ·  2 / 2", binary);
    }

    [Fact]
    public void SwitchesAndTheDisabledListSilenceTheirToasts()
    {
        var s = Start("achievement Jumper Saltarín stat:Jumps=100", "achievement Hunter Cazador enemy:Boar=1 enemy:Deer=1",
            "achievement Other Otro stat:Deaths=1", "achievement Master Maestro meta:Other");
        ModConfig.EnableNotifications.Value = false;
        Assert.Equal(0, Toasts(s.Run("stat Jumps 1", "enemy Boar", "wait 3.5")));
        ModConfig.EnableNotifications.Value = true;

        ModConfig.EnableCounterToasts.Value = false;
        ModConfig.EnableMetaToasts.Value = false;
        // Ids match regardless of case, so hunter silences Hunter, and the unknown foo is ignored.
        ModConfig.DisabledAchievementIds.Value = "foo; hunter";
        string off = s.Run("stat Jumps 1", "enemy Deer", "unlock Other", "wait 3.5");
        Assert.Equal(1, Toasts(off));
        // Of the four events only Other's unlock leaves a toast, with Achievement unlocked as its
        // body instead of a count.
        Assert.Contains("TOAST Otro | Achievement unlocked", off);

        ModConfig.EnableCollectionToasts.Value = false;
        ModConfig.DisabledAchievementIds.Value = "";
        // With collection toasts off, Hunter's entries stay silent even though the disabled list
        // is now empty.
        Assert.Equal(0, Toasts(s.Run("enemy Boar", "enemy Deer")));
    }

    [Fact]
    public void TheBodyShowsTheDeltaAndTheTotalAsSet()
    {
        var s = Start("achievement Hunter Cazador enemy:A=1 enemy:B=1 enemy:C=1 enemy:D=1");
        ModConfig.ShowTotal.Value = false;
        // ShowTotal off drops the total; with ShowPlusDelta also off the body is the bare count 2;
        // with the total back alone it reads 3 / 4.
        Assert.Contains("TOAST Cazador | +1\n", s.Run("enemy A"));
        ModConfig.ShowPlusDelta.Value = false;
        Assert.Contains("TOAST Cazador | 2\n", s.Run("enemy B"));
        ModConfig.ShowTotal.Value = true;
        Assert.Contains("TOAST Cazador | 3 / 4\n", s.Run("enemy C"));
    }

    [Fact]
    public void ALockedSecretIsNamedOnlyWhenRevealed()
    {
        var s = Start("achievement Hidden Oculto secret enemy:A=1 enemy:B=1 enemy:C=1");
        // A locked secret is named ??? both in its toast and in the banner message until
        // RevealSecretsInToasts is on.
        Assert.Contains("TOAST ??? | +1  ·  1 / 3", s.Run("enemy A"));
        Assert.Contains("MESSAGE Nuevo progreso de logro: ???", s.Run("enemy B"));
        ModConfig.RevealSecretsInToasts.Value = true;
        Assert.Contains("TOAST Oculto | +1  ·  3 / 3", s.Run("enemy C"));
    }

    [Fact]
    public void ARiseOfAGoalAlreadyMetIsIgnoredWhileHideCompletedRequirementsIsOn()
    {
        // Deaths rise while notifications are off, so the baseline stays behind; a rise of the met Jumps goal
        // then toasts that gap only when the hide-completed check is off.
        foreach (bool hide in new[] { true, false })
        {
            using var s = new Session("achievement Counter Contador stat:Jumps=10 stat:Deaths=5", "setstat Jumps 10", "start");
            ModConfig.HideCompletedRequirements.Value = hide;
            ModConfig.EnableNotifications.Value = false;
            s.Run("stat Deaths 2");
            ModConfig.EnableNotifications.Value = true;
            // The Jumps rise adds nothing because Jumps counts at most its goal of 10; with hide
            // off, the toast carries the Deaths gap left behind: +2 · 12 / 15.
            string output = s.Run("stat Jumps 1", "wait 3.5");
            if (hide) Assert.Equal(0, Toasts(output));
            else Assert.Contains("TOAST Contador | +2  ·  12 / 15", output);
        }
    }

    [Fact]
    public void TheBannerReplacesTheLogBannerForEightSecondsAndLetsOtherMessagesPass()
    {
        var s = Start("achievement Hunter Cazador enemy:A=1 enemy:B=1 enemy:C=1");
        Assert.Contains("MESSAGE Nuevo progreso de logro: Cazador", s.Run("enemy A"));
        Assert.Contains("MESSAGE Welcome", s.Run("banner Welcome"));
        Assert.Contains("MESSAGE Nuevo progreso de logro: Cazador", s.Run("banner New items unlocked in the message log"));
        // The same banner sent again right away is not replaced a second time.
        Assert.Contains("MESSAGE New items unlocked in the message log", s.Run("banner New items unlocked in the message log"));

        s.Run("enemy B", "wait 8.5");
        // By 8.5 s after the last progress the window has closed, so the banner passes as sent.
        Assert.Contains("MESSAGE New items unlocked in the message log", s.Run("banner New items unlocked in the message log"));

        ModConfig.ReplaceUnlockLogBanner.Value = false;
        string off = s.Run("enemy C", "banner New items unlocked in the message log");
        Assert.DoesNotContain("Nuevo progreso", off);
        Assert.Contains("TOAST Cazador | +1  ·  3 / 3", off);
    }
}
