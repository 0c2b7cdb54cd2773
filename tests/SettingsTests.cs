/*
 * Checks the Goalkeeper Settings toggles and Spawn Ball. Show Zones draws lines every frame only
 * while it is on. Show Information prints a near ball's distances. A ball appears only once the
 * mod has started.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using Xunit;

public class SettingsTests : ModTest
{
    /// <summary>
    /// Counts output lines that begin a drawn line, one per segment.
    /// </summary>
    private static int Lines(string shown)
    {
        return Regex.Matches(shown, @"^\[line ", RegexOptions.Multiline).Count;
    }

    [Fact]
    public void ShowZonesDrawsTheGoalAreaAndTheThreeZonesEveryFrame()
    {
        StartMod();
        Frames(1);
        Assert.Equal(0, Lines(Screen()));

        // Box 0 is Show Zones, and pressing it again turns it off.
        CheckGoalkeeperBox(0);
        Assert.Contains("[subtitle 1000ms] Zonas activadas", Screen());
        Frames(1);
        string shown = Screen();
        Assert.Equal(16, Lines(shown));
        // The goal area is 10 m wide and 8 m deep around the goal 15 m ahead.
        Assert.Contains("[line Yellow] (5.00, 19.00, 0.00) -> (-5.00, 19.00, 0.00)", shown);
        Assert.Equal(4, Regex.Matches(shown, @"^\[line Red\]", RegexOptions.Multiline).Count);

        CheckGoalkeeperBox(0);
        Assert.Contains("[subtitle 1000ms] Zonas desactivadas", Screen());
        Frames(1);
        Assert.Equal(0, Lines(Screen()));
    }

    [Fact]
    public void ShowInformationShowsTheZoneDistancesOfANearBall()
    {
        StartMod();
        SpawnBall();
        Frames(1);
        Assert.DoesNotContain("Lateral Distance", Screen());

        CheckGoalkeeperBox(1);
        Assert.Contains("[subtitle 1000ms] Información activada", Screen());
        Frames(1);
        // The ball lies at the player's feet, on the goal's centre line, 15 m from the goal.
        Assert.Contains("[subtitle 1000ms] Lateral Distance: 0.00 | Depth Distance: 15.00", Screen());
    }

    [Fact]
    public void SpawnBallDropsABallWithABlipAtThePlayersFeetOnlyOnceStarted()
    {
        // The mod is not started, so Ball Settings is disabled and Return on Spawn Ball creates
        // nothing.
        Press(Keys.F10, Keys.Down, Keys.Down, Keys.Return, Keys.Return);
        Assert.Null(Ball);

        // Goes up to Start Mod and starts it, leaving the cursor on Stop Mod as SpawnBall expects.
        Press(Keys.Up, Keys.Up, Keys.Return);
        SpawnBall();

        AssertNear(0f, Ball.Position.X);
        AssertNear(0f, Ball.Position.Y);
        Assert.InRange(Ball.Position.Z, 0f, 0.5f);
        Assert.Contains(" blip on " + Ball.Handle + " sprite 1 alpha 0 scale 0.6 cone on", string.Join("\n", Host.Blips));
    }
}
