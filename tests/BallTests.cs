/*
 * Checks how a spawned ball interacts with peds: a kicked ball knocks over a bystander in its
 * path, and the ball follows a player who runs into it.
 */
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

public class BallTests : ModTest
{
    public BallTests()
    {
        StartMod();
        SpawnBall();
    }

    [Fact]
    public void AMovingBallKnocksDownABystanderInItsWay()
    {
        Ped bystander = World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(0.3f, 2f, 0f), 0f);

        Press(Keys.E);
        // Polls one frame at a time for at most 10 frames and stops as soon as the bystander
        // reports ragdoll, so the exact frame of the hit does not matter.
        for (int i = 0; i < 10 && !bystander.ToString().EndsWith(" ragdoll"); i++)
        {
            Frames(1);
        }

        Assert.EndsWith(" ragdoll", bystander.ToString());
        // Positive Y shows he was pushed the same way the ball was kicked.
        Assert.True(bystander.Velocity.Y > 0f);
    }

    [Fact]
    public void TheBallMovesWithThePlayerWhoTouchesIt()
    {
        Frames(45);
        Player.Task.RunTo(new Vector3(4f, 0f, 0f), true, -1);
        Frames(20);

        AssertNear(Player.Position.X, Ball.Position.X, 0.5f);
        Assert.True(Ball.Position.X > 2f);
    }
}
