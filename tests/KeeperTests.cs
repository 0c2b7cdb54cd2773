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
        CheckGoalkeeperBox(1);
        // A slow ball is held one time in three only; the other times it is caught and played back.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            LeaveBall(0f, 13f, 0f, -6f, 0f);
            Frames(1);
            if (Screen().Contains("No hay pelota disponible para el pase"))
            {
                break;
            }
            Frames(60);
        }

        Assert.True(Keeper.BlockPermanentEvents);
    }
}
