using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

public class KickTests : ModTest
{
    public KickTests()
    {
        StartMod();
    }

    // The kick happens inside the key's handlers, so the kicked ball, the fastest, is read before
    // any frame runs.
    private static Vector3 Kick(Keys key)
    {
        Host.KeyDown(key);
        Host.KeyUp(key);
        return Host.Entities.OfType<Prop>().Select(ball => ball.Velocity).OrderBy(velocity => velocity.Length()).Last();
    }

    [Fact]
    public void EAndQKickTheNearBallAlongTheFacingWithTheirOwnForceAndHeight()
    {
        SpawnBall();
        SpawnBall();

        // Force 20 along the facing (north) plus the curve push of 15% to the right.
        Vector3 pass = Kick(Keys.E);
        AssertNear(3f, pass.X);
        AssertNear(20f, pass.Y);
        Assert.InRange(pass.Z, 0f, 2.05f);

        Frames(6);
        pass = Kick(Keys.Q);
        AssertNear(6f, pass.X);
        AssertNear(40f, pass.Y);
        Assert.InRange(pass.Z, 10f, 12.05f);
    }

    [Fact]
    public void EWithNoBallNearDoesNothing()
    {
        Press(Keys.E);
        Assert.Equal("none", Player.Task.ToString());
    }

    [Fact]
    public void HoldingXChargesAndReleasingShootsAlongTheFacing()
    {
        SpawnBall();
        Screen();

        Host.KeyDown(Keys.X);
        Frames(15);
        Assert.Contains("[subtitle 2500ms] Fuerza: 50%", Screen());
        Frames(20);
        Assert.Contains("[subtitle 2500ms] Fuerza: 100%", Screen());
        Vector3 shot = Kick(Keys.X);

        Assert.Contains("[ticker] ~y~¡DISPARO PERFECTO!", Screen());
        // Full power: force 100, the facing scaled by 1.2, lift 0.3, curve push 15 to the right,
        // all cut down to the speed cap of 100.
        AssertNear(100f, shot.Length());
        AssertNear(15f / 120f, shot.X / shot.Y, 0.001f);
    }

    [Fact]
    public void AShortChargeIsASoftShotAlongAnyFacing()
    {
        Place(0f, 0f, 45f);
        SpawnBall();
        Screen();

        Host.KeyDown(Keys.X);
        Frames(6);
        Vector3 shot = Kick(Keys.X);

        Assert.Contains("[ticker] ~w~Tiro Suave: 20%", Screen());
        // Power 20: force 52 along the north-west facing scaled by 1.04, curve push 7.8.
        float along = 52f * 1.04f * 0.70711f;
        float curve = 52f * 0.15f * 0.70711f;
        AssertNear(-along + curve, shot.X);
        AssertNear(along + curve, shot.Y);
    }
}
