/*
 * Uses the shared Game helpers to check that the plug-in installs, writes its settings file in the
 * expected form, and applies the Launch damage, Wings stun and Wings knockback effects. Each test
 * starts with upgrade levels, feeds input frames, then reads the enemy, the tumble body and the
 * captured log.
 */
using System.IO;
using UnityEngine;
using Xunit;
using static TumbleWingImpact.Tests.Game;

namespace TumbleWingImpact.Tests;

public class PluginTests
{
	[Fact]
	public void Awake_installs_every_feature()
	{
		Assert.Contains("[Info   :Tumble Wing Impact] Tumble Wing Impact installed.", InstallLog);
		Assert.DoesNotContain("unavailable", InstallLog);
	}

	[Fact]
	public void Settings_file_is_read_clamped_and_written_back()
	{
		// Read only for its side effect, so the plug-in is installed before its settings are
		// checked.
		_ = InstallLog;
		Assert.Equal(120f, Plugin.Effects.StunCooldown.Value);
		var text = File.ReadAllText(ConfigPath);
		Assert.Contains("LogHits = true", text);
		Assert.Contains("StunCooldownSeconds = 120", text);
		Assert.Contains("## Wall run duration at Climb level 1.\n# Default value: 2.5\n" +
			"# Acceptable value range: From 0 to 120\nWallRunSecondsAtLevelOne = 2.5", text);
	}

	[Fact]
	public void Launch_scales_the_hit_damage_and_restores_the_collider()
	{
		Start(launch: 2);
		Frames("tumble", "hit");
		// At Launch level 2 the base damage of 10 becomes 22, leaving 78 of 100 health, and the
		// collider is back at 10.
		Assert.Equal(100 - 22, Host.Enemy.Health.healthCurrent);
		Assert.Equal(10, Tumble.hurtCollider.enemyDamage);
		Assert.Contains("Tumble Launch Lv2: 10 -> 22 enemy hit damage", Log.ToString());
	}

	[Fact]
	public void Wings_stun_adds_to_native_stun_per_enemy_with_a_cooldown_and_not_on_a_kill()
	{
		Start(wings: 2);
		Frames("tumble");
		Hit();
		// Native stun of 2 s plus 0.5 s per Wings level: 2 + 0.5 x 2 = 3.
		Assert.Equal(2f + 0.5f * 2, Host.Enemy.StateStunned.stunTimer);
		// Inside the cooldown even the native stun is withheld, then switched back on.
		Host.Enemy.StateStunned.stunTimer = 0f;
		Hit();
		Assert.Equal(0f, Host.Enemy.StateStunned.stunTimer);
		Assert.True(Tumble.hurtCollider.enemyStun);
		Host.Enemy = new Enemy { name = "Second" };
		Hit();
		// The cooldown is per enemy, so a new enemy gets the full 3 s again.
		Assert.Equal(3f, Host.Enemy.StateStunned.stunTimer);
		Host.Enemy = new Enemy { name = "Third", Health = { healthCurrent = 5 } };
		Hit();
		// An enemy with only 5 health gets just the native 2 s.
		Assert.Equal(2f, Host.Enemy.StateStunned.stunTimer);
	}

	[Fact]
	public void Wings_knockback_passes_the_players_momentum_to_the_enemy()
	{
		Start(wings: 1);
		Frames("tumble");
		Tumble.rb.linearVelocity = new Vector3(10f, 0f, 0f);
		Hit();
		AssertVector(new Vector3(10f, 0f, 0f), Host.Enemy.Rigidbody.rb.linearVelocity);
		AssertVector(Vector3.zero, Tumble.rb.linearVelocity);
		Assert.Equal(5f, Tumble.hurtCollider.enemyHitForce);
	}
}
