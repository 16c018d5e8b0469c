/*
 * Uses the Game helpers to set the tumble body running along a wall. Checks the run's speed hold,
 * stamina drain, redirect refunds, time limit, jump-off, redirect exit, and that no run happens at
 * Climb level zero.
 */
using UnityEngine;
using Xunit;
using static TumbleWingImpact.Tests.Game;

namespace TumbleWingImpact.Tests;

public class WallRunTests
{
	/// <summary>
	/// Two redirects on the ground beside the wall, then the body is lifted into the air beside it.
	/// </summary>
	private static void StartRun(int climb, int launch = 0)
	{
		Start(wings: 2, launch: launch, climb: climb);
		Frames("tumble", "tumble", "tumble");
		Tumble.rb.position += Vector3.up * 2f;
		Frames("-");
	}

	[Fact]
	public void A_run_holds_its_speed_drains_stamina_refunds_and_ends_at_its_duration()
	{
		StartRun(climb: 2);
		Assert.Contains("Wall run started: Climb Lv2, 3.0 s.", Log.ToString());
		Assert.Contains("Wall run entry refund: 1 redirects remaining.", Log.ToString());
		Tumble.rb.linearVelocity = new Vector3(-1f, -3f, 1f);
		var energy = Host.Player.EnergyCurrent;
		Host.Call(Host.Player, "Update");
		// Whatever the velocity was, the run holds 5 m/s along the wall and takes one frame of an
		// 8 x 0.5 per second energy drain.
		AssertVector(new Vector3(0f, 0f, 5f), Tumble.rb.linearVelocity);
		Assert.Equal(energy - 8f * 0.5f * Host.Frame, Host.Player.EnergyCurrent, 4);
		// After 140 frames the interval refund has come but the 3.0 s run has not ended; 15 more
		// frames pass its end.
		for (var frame = 0; frame < 140; frame++) Frames("-");
		Assert.Contains("Wall run interval refund: 2 redirects remaining.", Log.ToString());
		Assert.DoesNotContain("Wall run ended", Log.ToString());
		for (var frame = 0; frame < 15; frame++) Frames("-");
		Assert.Contains("Wall run ended: time up.", Log.ToString());
	}

	[Fact]
	public void Jump_during_a_run_leaves_the_wall_outward_and_upward()
	{
		StartRun(climb: 1);
		Frames("jump");
		Assert.True(Tumble.isTumbling);
		// Jumping off gives 4 outward and 3 up, keeps the 5 along the wall, and loses one frame of
		// gravity.
		AssertVector(new Vector3(-4f, 3f - Host.Gravity * Host.Frame, 5f), Tumble.rb.linearVelocity);
		Assert.Contains("Wall run ended: jump-off", Log.ToString());
	}

	[Fact]
	public void Redirect_during_a_run_keeps_the_aims_rise_and_adds_the_launch_impulse()
	{
		StartRun(climb: 1, launch: 2);
		Host.Player.playerAvatarScript.localCamera.transform.forward = new Vector3(0f, 0.6f, 0.8f);
		var speed = Tumble.rb.linearVelocity.magnitude + 2 * 3 * 1;
		Frames("tumble");
		// The run's speed along the aim, then the impulse 2 x 3 x 1 on a body of mass 1.
		AssertVector(new Vector3(0f, speed * 0.6f - Host.Gravity * Host.Frame, speed * 0.8f),
			Tumble.rb.linearVelocity);
		Assert.Contains("Wall run ended: redirect.", Log.ToString());
		Assert.Contains("Tumble redirect from wall run", Log.ToString());
	}

	[Fact]
	public void No_run_at_climb_level_zero()
	{
		StartRun(climb: 0);
		// At Climb level 0 no wall-run line is logged at all.
		Assert.DoesNotContain("Wall run", Log.ToString());
	}
}
