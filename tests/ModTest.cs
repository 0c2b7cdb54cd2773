using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts a fresh world and a new Main, as the script hook does, and drives it only
/// through keys and frames, reading what the world and the screen (standard output) show.
/// </summary>
public abstract class ModTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter screen = new StringWriter();

    protected ModTest()
    {
        Host.Reset();
        new Main();
        Console.SetOut(screen);
    }

    public void Dispose()
    {
        Console.SetOut(console);
    }

    protected static Ped Player => Game.Player.Character;

    protected static Ped Keeper => Host.Entities.OfType<Ped>().SingleOrDefault(ped => ped.ToString().Contains("A_M_Y_RoadCyc_01"));

    protected static Prop Ball => World.GetClosestProp(Vector3.Zero, 1000f, new Model("p_ld_soc_ball_01"));

    protected static void Press(params Keys[] keys)
    {
        foreach (Keys key in keys)
        {
            Host.KeyDown(key);
            Host.Frame();
            Host.KeyUp(key);
        }
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Host.Frame();
        }
    }

    protected static void Place(float x, float y, float heading)
    {
        Player.Position = new Vector3(x, y, 0f);
        Player.Heading = heading;
    }

    /// <summary>
    /// What the screen showed since the last call.
    /// </summary>
    protected string Screen()
    {
        string shown = screen.ToString();
        screen.GetStringBuilder().Clear();
        return shown;
    }

    // F10 opens the menu with the cursor on Start Mod.
    protected static void StartMod()
    {
        Press(Keys.F10, Keys.Return);
    }

    // From the main menu with the cursor on Stop Mod: Ball Settings, Spawn Ball, back.
    protected static void SpawnBall()
    {
        Press(Keys.Down, Keys.Down, Keys.Return, Keys.Return, Keys.Back, Keys.Up, Keys.Up);
    }

    // From the main menu with the cursor on Stop Mod: Goalkeeper Settings, the nth box, back.
    protected static void CheckGoalkeeperBox(int downs)
    {
        Press(Keys.Down, Keys.Return);
        Press(Enumerable.Repeat(Keys.Down, downs).ToArray());
        Press(Keys.Return, Keys.Back, Keys.Up);
    }

    protected static void AssertNear(float expected, float actual, float tolerance = 0.05f)
    {
        Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected}, got {actual}");
    }
}
