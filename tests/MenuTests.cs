/*
 * Drives the menu with keys and checks what it prints and what it leaves in the world. Before
 * Start Mod the three submenus are disabled and cannot be entered. Start Mod places a keeper with
 * a blip and unlocks them. Stop Mod, or the host aborting the script, removes the keeper, balls
 * and blips. Controls items show their hints.
 */
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

public class MenuTests : ModTest
{
    /// <summary>
    /// Each of the three submenus must be listed with the (disabled) suffix.
    /// </summary>
    private static void AssertLocked(string shown)
    {
        foreach (string submenu in new[] { "Goalkeeper Settings", "Ball Settings", "Controls" })
        {
            Assert.Contains("[menu]   " + submenu + " (disabled)", shown);
        }
    }

    [Fact]
    public void F10OpensAndClosesTheMenuAndTheSubmenusStayLockedBeforeStart()
    {
        Press(Keys.F10);
        string shown = Screen();
        Assert.Contains("[menu] > Start Mod", shown);
        AssertLocked(shown);

        // Down and Return three times tries to enter each submenu in turn. No submenu title
        // appears, and the player stays the only entity, so nothing was spawned.
        Press(Keys.Down, Keys.Return, Keys.Down, Keys.Return, Keys.Down, Keys.Return);
        Assert.DoesNotMatch(@"\[menu\] GK FreeKickMaster - (Goalkeeper|Ball|Controls)", Screen());
        Assert.Single(Host.Entities);

        Press(Keys.F10);
        Assert.Contains("[menu] closed", Screen());
    }

    [Fact]
    public void StartModSetsUpTheGoalkeeperAndUnlocksTheSubmenus()
    {
        StartMod();

        string shown = Screen();
        Assert.Contains("[subtitle 1000ms] Mod iniciado correctamente", shown);
        Assert.Contains("[menu] > Stop Mod", shown);
        // Only the listing after the last Stop Mod is searched, since the same output still holds
        // the locked menu printed before the start.
        Assert.DoesNotContain("(disabled)", shown.Substring(shown.LastIndexOf("Stop Mod")));
        AssertNear(0f, Keeper.Position.X);
        AssertNear(17f, Keeper.Position.Y);
        // The keeper stands 17 m north of the player at the origin, with heading 180, toward the
        // player.
        AssertNear(180f, Keeper.Heading);
        Assert.EndsWith(" blip on " + Keeper.Handle + " sprite 1 alpha 0 scale 0.8 cone on", Assert.Single(Host.Blips).ToString());
    }

    [Fact]
    public void StopModRemovesEverythingLocksTheSubmenusAndClearsShowZones()
    {
        StartMod();
        CheckGoalkeeperBox(0);
        SpawnBall();
        Screen();

        // The helpers leave the cursor on Stop Mod, so Return stops the mod.
        Press(Keys.Return);

        string shown = Screen();
        Assert.Contains("[menu] > Start Mod", shown);
        AssertLocked(shown);
        Assert.Equal(new Entity[] { Player }, Host.Entities);
        Assert.Empty(Host.Blips);

        // This starts the mod again and enters Goalkeeper Settings. Show Zones is unchecked again,
        // and exactly one ped besides the player exists: the new keeper.
        Press(Keys.Return, Keys.Down, Keys.Return);
        Assert.Contains("[menu] > [ ] Show Zones", Screen());
        Assert.Single(Host.Entities.OfType<Ped>(), ped => ped != Player);
    }

    [Fact]
    public void WhenTheHookStopsTheScriptTheKeeperAndTheBallsGo()
    {
        StartMod();
        SpawnBall();

        Host.Abort();

        Assert.Equal(new Entity[] { Player }, Host.Entities);
        Assert.Empty(Host.Blips);
    }

    [Fact]
    public void AControlItemShowsItsHint()
    {
        StartMod();
        // Three downs from Stop Mod reach Controls.
        Press(Keys.Down, Keys.Down, Keys.Down, Keys.Return);
        Assert.Contains("[menu] > ~y~X: ~w~Charge Shot", Screen());

        Press(Keys.Return);
        Assert.Contains("[subtitle 2000ms] Hold to charge shot power", Screen());

        Press(Keys.Down, Keys.Return);
        Assert.Contains("[subtitle 2000ms] Performs a short pass", Screen());
    }
}
