/*
 * Uses the Game helpers to check Wings flight: steering toward the camera aim, the native fallback
 * when the turn rate is zero, and how a redirect refills the wing meter.
 */
using UnityEngine;
using Xunit;
using static TumbleWingImpact.Tests.Game;

namespace TumbleWingImpact.Tests;

public class WingFlightTests
{
	[Fact]
	public void Steering_turns_toward_the_aim_at_the_set_rate_and_zero_leaves_native_flight()
	{
		Start(wings: 1);
		Frames("tumble", "wings");
		var avatar = Host.Player.playerAvatarScript;
		var aim = new Vector3(1f, 0f, 0f);
		avatar.localCamera.transform.forward = aim;
		var start = new Vector3(0f, 0f, 1f);
		Tumble.rb.linearVelocity = start;
		Host.Call(avatar.upgradeTumbleWingsLogic, "FixedUpdate");
		// 480 degrees per second over a 0.02 s step turns the velocity 9.6 degrees, and its speed
		// ends at 2.5 m/s.
		Assert.Equal(480f * 0.02f, Vector3.Angle(start, Tumble.rb.linearVelocity), 2);
		Assert.Equal(2.5f, Tumble.rb.linearVelocity.magnitude, 3);

		Plugin.Effects.TurnSpeed.Value = 0f;
		Tumble.rb.linearVelocity = start;
		Host.Call(avatar.upgradeTumbleWingsLogic, "FixedUpdate");
		// With the turn rate at 0 the native steering is expected: a turn by the native rate over
		// 0.02 s, plus aim x 0.02.
		var native = Vector3.RotateTowards(start, aim,
			ItemUpgradePlayerTumbleWingsLogic.NativeTurnRadiansPerSecond * 0.02f, 0f) + aim * 0.02f;
		AssertVector(native, Tumble.rb.linearVelocity);
		Plugin.Effects.TurnSpeed.Value = 480f;
	}

	[Fact]
	public void A_redirect_raises_a_low_wing_meter_and_leaves_a_fuller_one()
	{
		Start(wings: 1);
		Plugin.Effects.RedirectsPerLevel.Value = 2;
		Plugin.Effects.WingRefill.Value = 0.8f;
		var logic = Host.Player.playerAvatarScript.upgradeTumbleWingsLogic;
		logic.tumbleWingTimer = 0.2f;
		Frames("tumble", "tumble");
		// A meter at 0.2 is raised to the 0.8 refill, and one at 0.9 stays there.
		Assert.Equal(0.8f, logic.tumbleWingTimer);
		logic.tumbleWingTimer = 0.9f;
		Frames("tumble");
		Assert.Equal(0.9f, logic.tumbleWingTimer);
		Plugin.Effects.RedirectsPerLevel.Value = 1;
		Plugin.Effects.WingRefill.Value = 1f;
	}
}
