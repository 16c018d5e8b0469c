/*
 * Binds every tunable value of the Launch, Climb and Wings effects to the BepInEx config file,
 * under one section per effect. Other code keeps the returned ConfigEntry objects and reads
 * `.Value` at the moment each effect runs, so a changed setting takes effect on the next hit or
 * jump. Float settings are bound with an explicit range and a step tag. Integer settings share a
 * fixed 0–100 range. The double damage multiplier is bound inline. Range limits come from
 * BepInEx's AcceptableValueRange, which constrains stored values to the given bounds.
 */
using BepInEx.Configuration;

namespace TumbleWingImpact;

/// <summary>
/// Holds the bound entries. One instance is built in Plugin.Awake and published as Plugin.Effects,
/// which the patch hooks dereference without a null check.
/// </summary>
internal sealed class EffectSettings
{
	internal ConfigEntry<bool> LaunchEnabled { get; }
	internal ConfigEntry<bool> ClimbEnabled { get; }
	internal ConfigEntry<bool> WingsEnabled { get; }
	internal ConfigEntry<double> LaunchDamage { get; }
	internal ConfigEntry<float> WallLaunchMultiplier { get; }
	internal ConfigEntry<float> StunPerLevel { get; }
	internal ConfigEntry<float> StunCooldown { get; }
	internal ConfigEntry<float> KnockbackPerLevel { get; }
	internal ConfigEntry<float> ZeroGravitySeconds { get; }
	internal ConfigEntry<float> ExtraJumpStrength { get; }
	internal ConfigEntry<float> AirTumbleSprintMultiplier { get; }
	internal ConfigEntry<int> RedirectsPerLevel { get; }
	internal ConfigEntry<float> WingRefill { get; }
	internal ConfigEntry<float> TurnSpeed { get; }
	internal ConfigEntry<float> MinimumFlightSpeed { get; }
	internal ConfigEntry<float> WallDuration { get; }
	internal ConfigEntry<float> WallDurationPerLevel { get; }
	internal ConfigEntry<float> WallStaminaRate { get; }
	internal ConfigEntry<float> WallSpeed { get; }
	internal ConfigEntry<int> WallEntryRefund { get; }
	internal ConfigEntry<int> WallPeriodicRefund { get; }
	internal ConfigEntry<float> WallRefundInterval { get; }
	internal ConfigEntry<float> WallJumpOutward { get; }
	internal ConfigEntry<float> WallJumpUpward { get; }

	/// <summary>
	/// The Float and Int helpers are local functions that capture `config`, so they can be called
	/// here before their declarations below.
	/// </summary>
	internal EffectSettings(ConfigFile config)
	{
		LaunchEnabled = config.Bind("Tumble Launch", "Enable", true,
			"Enable the mod's Launch effects.");
		ClimbEnabled = config.Bind("Tumble Climb", "Enable", true,
			"Enable the mod's Climb effects.");
		WingsEnabled = config.Bind("Tumble Wings", "Enable", true,
			"Enable the mod's Wings effects.");
		// Bound inline because the Float helper only handles float. Worked example: native damage
		// 10 at Launch level 3 with 1.1 gives floor(10 × 3.3) = 33.
		LaunchDamage = config.Bind("Tumble Launch", "DamageMultiplierPerLevel", 1.1,
			new ConfigDescription(
				"Native enemy hit damage times this value times Launch level.",
				new AcceptableValueRange<double>(0, 100), "REPOConfigStep=0.1"));
		WallLaunchMultiplier = Float("Tumble Launch", "WallLaunchImpulseMultiplier",
			1f, 0f, 10f,
			"Multiplier on the native Launch impulse when launching off a wall.");
		StunPerLevel = Float("Tumble Wings", "StunSecondsPerLevel", 0.5f, 0f, 30f,
			"Extra stun duration per Wings level.");
		// ImpactPatch only consults the cooldown table when this value is above 0, so 0 lets every
		// Wings hit stun.
		StunCooldown = Float("Tumble Wings", "StunCooldownSeconds", 5f, 0f, 120f,
			"Minimum time between tumble stuns on the same enemy. 0 disables the cooldown.");
		KnockbackPerLevel = Float("Tumble Wings", "KnockbackBonusPerLevel", 1f, 0f, 10f,
			"Extra knockback per Wings level. 1 equals +100%.");
		ZeroGravitySeconds = Float("Tumble Wings", "ZeroGravitySeconds", 1f, 0f, 30f,
			"Zero gravity duration after each successful tumble jump.");
		ExtraJumpStrength = Float("Tumble Wings", "AirJumpStrengthMultiplier", 0.5f, 0f, 10f,
			"Air jump impulse relative to a ground jump.");
		AirTumbleSprintMultiplier = Float("Tumble Wings",
			"AirTumbleSprintMultiplier", 1f, 0f, 10f,
			"Minimum re-tumble forward speed relative to sprint speed.");
		// Bound through Int, so the accepted range is 0–100 and no step tag is attached.
		RedirectsPerLevel = Int("Tumble Wings", "RedirectsPerLevel", 1,
			"Number of redirects per Wings level.");
		WingRefill = Float("Tumble Wings", "WingRefillFraction", 1f, 0f, 1f,
			"Minimum wing meter charge after a redirect. 1 is full.");
		TurnSpeed = Float("Tumble Wings", "FlightTurnDegreesPerSecond", 480f,
			0f, 2000f,
			"Flight steering speed. 0 restores native steering.");
		MinimumFlightSpeed = Float("Tumble Wings", "MinimumFlightSpeed", 2.5f,
			0f, 100f,
			"Minimum speed during the mod's wing steering.");
		WallDuration = Float("Tumble Climb", "WallRunSecondsAtLevelOne", 2.5f,
			0f, 120f, "Wall run duration at Climb level 1.");
		WallDurationPerLevel = Float("Tumble Climb",
			"WallRunSecondsPerExtraLevel", 0.5f, 0f, 30f,
			"Extra duration per Climb level above level 1.");
		WallStaminaRate = Float("Tumble Climb", "WallRunStaminaMultiplier",
			0.5f, 0f, 10f,
			"Wall run stamina cost relative to full sprint.");
		WallSpeed = Float("Tumble Climb", "WallRunSprintMultiplier", 1f, 0f, 10f,
			"Minimum wall run speed relative to sprint speed.");
		WallEntryRefund = Int("Tumble Climb", "WallEntryRedirectRefund", 1,
			"Redirects restored when wall running starts.");
		WallPeriodicRefund = Int("Tumble Climb", "WallPeriodicRedirectRefund", 1,
			"Redirects restored each interval while wall running.");
		// A value of 0 switches periodic refunds off. The entry refund in WallEntryRefund is
		// unaffected.
		WallRefundInterval = Float("Tumble Climb", "WallRefundIntervalSeconds",
			1f, 0f, 30f,
			"Time between wall refunds. 0 disables periodic refunds.");
		WallJumpOutward = Float("Tumble Climb", "WallJumpOutwardSpeed", 4f, 0f, 100f,
			"Outward wall jump speed.");
		WallJumpUpward = Float("Tumble Climb", "WallJumpUpwardSpeed", 3f, 0f, 100f,
			"Upward wall jump speed.");

		// Shared float binder: the default value, a min/max range and a fixed "REPOConfigStep=0.1"
		// tag all go into one ConfigDescription.
		ConfigEntry<float> Float(string section, string key,
			float value, float min, float max, string help) =>
			config.Bind(section, key, value,
				new ConfigDescription(help, new AcceptableValueRange<float>(min, max),
					"REPOConfigStep=0.1"));

		// Integer binder with a hard-coded 0–100 range and no tag. Callers cannot pass their own
		// bounds.
		ConfigEntry<int> Int(string section, string key,
			int value, string help) =>
			config.Bind(section, key, value,
				new ConfigDescription(help, new AcceptableValueRange<int>(0, 100)));
	}
}
