/*
 * Drives a scripted Session through its details command and checks the rows the reveal option adds
 * to a locked secret: each goal's translated label, its progress against the target and a colour.
 * Turning ModConfig.RevealHiddenRequirements off shows what the game gives on its own: no rows for
 * the secret and raw keys in white for the rest.
 */
using System;
using AchievementProgress.Config;
using Xunit;

/// <summary>J7: the achievements screen's details, revealed by the AchievementsGui patches.</summary>
[Collection("plugin")]
public sealed class DetailsTests : IDisposable
{
    /// <summary>
    /// Hidden is secret and has a Deaths goal with no translation; after start Jumps stands at 3
    /// and the boar goal is met.
    /// </summary>
    private readonly Session _s = new Session(
        "translate stat_Jumps Saltos",
        "translate enemy_boar Jabalí",
        "translate enemy_deer Ciervo",
        "achievement Hidden Oculto secret stat:Jumps=10 stat:Deaths=2 enemy:$enemy_boar=1",
        "achievement Known Conocido stat:Jumps=5 enemy:$enemy_deer=1",
        "start",
        "stat Jumps 3",
        "enemy $enemy_boar");

    public void Dispose() => _s.Dispose();

    [Fact]
    public void ALockedSecretListsEveryRequirementAndStaysSecret()
    {
        string output = _s.Run("details Hidden");
        // Rows follow the goals' order; the met boar row is #00FF00, unmet rows #EBE0C7, and the
        // untranslated Deaths key stays as the token $stat_Deaths.
        Assert.Contains("DETAILS Hidden (3 rows)\nROW Saltos | 3 / 10 | #EBE0C7\nROW $stat_Deaths | 0 / 2 | #EBE0C7\nROW Jabalí | 1 / 1 | #00FF00\n", output);
        // The secret flag is back: with the reveal off the game shows it as a secret again.
        Assert.Contains("DETAILS Hidden (0 rows)", OffThenOpen("Hidden"));
    }

    [Fact]
    public void StatKeysTakeTheirStatTokenOtherKeysTheirOwnAndUnlockedSecretsStayAsTheyAre()
    {
        Assert.Contains("ROW Saltos | 3 / 5 | #EBE0C7\nROW Ciervo | 0 / 1 | #EBE0C7\n", _s.Run("details Known"));
        _s.Run("unlock Hidden");
        Assert.Contains("ROW Saltos | 3 / 10", _s.Run("details Hidden"));

        string plain = OffThenOpen("Known");
        Assert.Contains("ROW Jumps | 3 / 5 | #FFFFFF\nROW $enemy_deer | 0 / 1 | #FFFFFF\n", plain);
    }

    private string OffThenOpen(string id)
    {
        ModConfig.RevealHiddenRequirements.Value = false;
        return _s.Run("details " + id);
    }
}
