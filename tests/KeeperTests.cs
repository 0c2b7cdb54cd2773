using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

public class KeeperTests : ModTest
{
    // Frames until the keeper goes for a ball (the camera shakes), at most the given number.
    private bool KeeperSaves(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Frames(1);
            if (Screen().Contains("[shake] SMALL_EXPLOSION_SHAKE"))
            {
                return true;
            }
        }
        return false;
    }

    // The player drops a ball at (x, y), then goes to (awayX, awayY).
    private static void LeaveBall(float x, float y, float awayX, float awayY, float heading)
    {
        Place(x, y, heading);
        SpawnBall();
        Place(awayX, awayY, heading);
    }

    [Fact]
    public void ARestingBallNearTheGoalIsCaughtAndPlayedBackToTheFarPlayer()
    {
        StartMod();
        LeaveBall(0f, 13f, 0f, -6f, 0f);

        for (int i = 0; i < 30 && Ball.Velocity.Y > -5f; i++)
        {
            Frames(1);
        }

        Assert.Contains("[shake] SMALL_EXPLOSION_SHAKE", Screen());
        Vector3 toPlayer = Player.Position - Ball.Position;
        Vector3 flight = Ball.Velocity;
        Assert.True(Vector3.Dot(new Vector3(flight.X, flight.Y, 0f).Normalized, new Vector3(toPlayer.X, toPlayer.Y, 0f).Normalized) > 0.95f,
            "the ball flies " + flight + " from " + Ball.Position);
        Assert.True(Keeper.BlockPermanentEvents);
    }

    [Fact]
    public void AShotIntoTheCriticalZoneIsMet()
    {
        StartMod();
        SpawnBall();
        Host.KeyDown(Keys.X);
        Frames(15);
        Host.KeyUp(Keys.X);

        Assert.True(KeeperSaves(20));
    }

    [Fact]
    public void FacingWestTheKeeperGoesForABallBetweenThePlayerAndTheGoal()
    {
        // The goal stands 15 m to the west; its front, and its zones, face east toward the player.
        Place(0f, 0f, 90f);
        StartMod();
        LeaveBall(-13f, 0f, -5f, 0f, 90f);

        Assert.True(KeeperSaves(30));
    }

    [Fact]
    public void TheKeeperStaysBlockedAfterASlowBallHeDoesNotHold()
    {
        StartMod();
        // One slow ball in three is not held but cleared at once: its catch frame lasts under
        // 1.5 s, where holding the ball first takes 2.5 s or more.
        bool clearedAtOnce = false;
        for (int attempt = 0; attempt < 15 && !clearedAtOnce; attempt++)
        {
            LeaveBall(0f, 13f, 0f, -6f, 0f);
            int before = Game.GameTime;
            Frames(1);
            clearedAtOnce = Screen().Contains("[shake]") && Game.GameTime - before < 1500;
            Frames(clearedAtOnce ? 0 : 60);
        }

        Assert.True(clearedAtOnce);
        Prop ball = Host.Entities.OfType<Prop>().Last();
        Assert.True(ball.Velocity.Y < -30f, "the ball moves " + ball.Velocity);
        Assert.True(Keeper.BlockPermanentEvents);
    }

    [Fact]
    public void AKeeperSentBackWalksThenIdles()
    {
        StartMod();
        // Far from his spot with no ball near, he is sent back until within 10 m; 1 s later he idles.
        Keeper.Position = new Vector3(0f, 28.5f, 0f);
        Frames(3);
        Assert.StartsWith("walk straight to (0.00, 17.00, 0.00)", Keeper.Task.ToString());
        Frames(75);
        Assert.True(Keeper.Position.Y < 27.5f, "the keeper stands at " + Keeper.Position);
        Assert.StartsWith("animation mini@triathlon/idle_d loop", Keeper.Task.ToString());

        // Out of his area, he is sent back while a shot goes by; 0.3 s after it he idles.
        Keeper.Position = new Vector3(-6f, 17f, 0f);
        Place(8f, 0f, 0f);
        SpawnBall();
        Press(Keys.E);
        for (int i = 0; i < 90 && (Ball.Position.Y < 17f || Ball.Position.DistanceTo(Keeper.Position) < 20f); i++)
        {
            Frames(1);
        }
        Assert.StartsWith("walk straight to (0.00, 17.00, 0.00)", Keeper.Task.ToString());
        Frames(18);
        Assert.StartsWith("animation mini@triathlon/idle_d loop", Keeper.Task.ToString());
    }

    [Fact]
    public void FacingSouthAPassAwayFromTheGoalIsNoShotAndOneAtItIsMetAtOnce()
    {
        // The goal stands 15 m to the south; its front, and its area, face north toward the player.
        Place(0f, 0f, 180f);
        StartMod();
        Place(0f, -8.5f, 0f);
        SpawnBall();
        Press(Keys.E);
        Assert.False(KeeperSaves(30));

        Place(0f, -3f, 180f);
        SpawnBall();
        Frames(30);
        Press(Keys.E);
        Assert.True(KeeperSaves(3));
    }
}
