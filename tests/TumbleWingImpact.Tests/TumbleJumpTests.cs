/*
 * Drives tumble input through the Game helpers to check the tumble jump and the aimed redirects,
 * reading the player's extra-jump count, the tumble body's velocity and the captured log.
 */
using UnityEngine;
using Xunit;
using static TumbleWingImpact.Tests.Game;

namespace TumbleWingImpact.Tests;

public class TumbleJumpTests
{
	[Fact]
	public void Tumble_jump_leaves_the_ground_then_spends_an_extra_jump_in_the_air()
	{
		Start(wings: 1);
		Frames("tumble", "jump");
		Assert.False(Tumble.isTumbling);
		Assert.True(Host.Player.rb.linearVelocity.y > 5f);
		Assert.Equal(1, Host.Player.JumpExtraCurrent);
		Frames("tumble", "jump");
		Assert.Equal(0, Host.Player.JumpExtraCurrent);
		Assert.Contains("Tumble jump released: air, 0 extra jumps remaining", Log.ToString());
	}

	[Fact]
	public void Redirects_follow_the_aim_never_below_sprint_speed_up_to_the_limit()
	{
		Start(wings: 1);
		Plugin.Effects.RedirectsPerLevel.Value = 2;
		Frames("tumble", "tumble");
		// Below sprint speed the redirect still gives 5 m/s along the aim, while at 12 m/s it
		// keeps that speed and only turns it.
		AssertVector(new Vector3(0f, 0f, 5f), Tumble.rb.linearVelocity);
		Tumble.rb.linearVelocity = new Vector3(12f, 0f, 0f);
		Frames("tumble");
		AssertVector(new Vector3(0f, 0f, 12f), Tumble.rb.linearVelocity);
		Tumble.rb.linearVelocity = new Vector3(3f, 0f, 0f);
		Frames("tumble");
		// Both redirects are spent, so this tumble leaves the velocity as it was.
		Assert.Equal(3f, Tumble.rb.linearVelocity.x);
		Assert.Contains("Tumble redirect: 12.00 m/s, 0 redirects remaining.", Log.ToString());
		// Plugin.Effects is static, so the setting is put back for the other tests.
		Plugin.Effects.RedirectsPerLevel.Value = 1;
	}
}
