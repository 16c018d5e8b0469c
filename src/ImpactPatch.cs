/*
 * Patches HurtCollider.EnemyHurt so that, on the authoritative side, a player's tumble hit deals
 * damage scaled by Launch level and adds stun and knockback scaled by Wings level. Install
 * resolves every game field and method by reflection before patching and throws on any name or
 * type mismatch. Per hit, BeforeHit checks that the collider is the owner's own tumble collider
 * during a tumble, records a Hit, and overwrites the collider's damage, stun flag and hit force.
 * If the hit landed, AfterHit applies the extra stun and a velocity-change knockback.
 * RestoreNativeHitValues then writes the overwritten collider fields back. A weak table keyed by
 * enemy holds per-enemy stun cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TumbleWingImpact;

internal static class ImpactPatch
{
	/// <summary>
	/// Reference type so the cooldown stored in the weak table can be updated in place.
	/// </summary>
	private sealed class StunCooldown { internal float ReadyAt; }

	/// <summary>
	/// Every reflected handle is assigned before harmony.Patch, because the hooks use these static
	/// fields without checks. Any throw here happens before the patch is applied.
	/// </summary>
	internal static void Install(Harmony harmony, ManualLogSource log,
		Func<bool> logHits)
	{
		var hurt = RequireType("HurtCollider");
		var avatar = RequireType("PlayerAvatar");
		var tumble = RequireType("PlayerTumble");
		var enemy = RequireType("Enemy");
		var physics = RequireType("EnemyRigidbody");
		var health = RequireType("EnemyHealth");
		var stunned = RequireType("EnemyStateStunned");
		var statsManager = RequireType("StatsManager");
		var semiFunc = RequireType("SemiFunc");
		var enemyType = RequireType("EnemyType");
		_owner = Field(hurt, "playerCausingHurtOverride", avatar);
		_avatarTumble = Field(avatar, "tumble", tumble);
		_tumbleCollider = Field(tumble, "hurtCollider", hurt);
		_tumbling = Field(tumble, "isTumbling", typeof(bool));
		_tumbleBody = Field(tumble, "rb", typeof(Rigidbody));
		_launchLevel = Field(tumble, "tumbleLaunch", typeof(int));
		_nativeDamage = Field(hurt, "enemyDamage", typeof(int));
		_enemyPhysics = Field(enemy, "Rigidbody", physics);
		_enemyBody = Field(physics, "rb", typeof(Rigidbody));
		_nativeForce = Field(hurt, "enemyHitForce", typeof(float));
		_stunState = Field(enemy, "StateStunned", stunned);
		_stunTimer = Field(stunned, "stunTimer", typeof(float));
		_nativeStun = Field(hurt, "enemyStun", typeof(bool));
		_nativeStunTime = Field(hurt, "enemyStunTime", typeof(float));
		_enemyType = Field(enemy, "Type", enemyType);
		_nativeStunType = Field(hurt, "enemyStunType", enemyType);
		_health = Field(enemy, "Health", health);
		_healthCurrent = Field(health, "healthCurrent", typeof(int));
		// StatsManager.instance is static, so it is required with isStatic and later read with a
		// null target.
		_stats = Field(statsManager, "instance", statsManager, isStatic: true);
		_wingLevels = Field(statsManager, "playerUpgradeTumbleWings",
			typeof(Dictionary<string, int>));
		_steamId = Method(semiFunc, "PlayerGetSteamID", typeof(string),
			avatar);
		_resetMotion = Method(tumble, "TumbleMotionReset", typeof(void));
		_setStun = Method(stunned, "Set", typeof(void), typeof(float));
		// Turned into a delegate once, so each hit avoids a reflective invoke for the authority
		// check.
		_hasAuthority = (Func<bool>)Method(semiFunc,
			"IsMasterClientOrSingleplayer", typeof(bool))
			.CreateDelegate(typeof(Func<bool>));
		_log = log;
		_logHits = logHits;
		// Harmony hands the Hit produced by the prefix's `out __state` to the postfix and
		// finalizer.
		harmony.Patch(
			Method(hurt, "EnemyHurt", typeof(bool), enemy),
			prefix: Hook(nameof(BeforeHit)),
			postfix: Hook(nameof(AfterHit)),
			finalizer: Hook(nameof(RestoreNativeHitValues)));
	}

	/// <summary>
	/// Keyed by enemy component, so an entry does not keep a destroyed enemy alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Component, StunCooldown> Stuns = new();

	/// <summary>
	/// `__0` is the Enemy argument. Every early return leaves `__state` null, which the postfix and
	/// finalizer treat as nothing to do.
	/// </summary>
	private static void BeforeHit(Component __instance, Component __0, out Hit __state)
	{
		__state = null!;
		if (!_hasAuthority() || __0 == null) return;
		// The explicit `== null` after the pattern also catches destroyed Unity objects, which
		// pass `is` but compare equal to null.
		if (_owner.GetValue(__instance) is not Component owner || owner == null)
			return;
		if (_avatarTumble.GetValue(owner) is not Component tumble || tumble == null)
			return;
		// Only the owner's own tumble collider, while tumbling, counts. Other colliders attributed
		// to the same player are ignored.
		if (_tumbling.GetValue(tumble) is not true ||
			!Equals(_tumbleCollider.GetValue(tumble), __instance))
		{
			return;
		}
		var level = WingLevel(owner);
		var launch = LaunchLevel(tumble);
		if (level <= 0 && launch <= 0) return;
		var hit = new Hit { Level = level, LaunchLevel = launch, Tumble = tumble };
		__state = hit;
		if (level > 0 && _stunState.GetValue(__0) is Component stunState &&
			stunState != null)
		{
			// Saved so AfterHit can tell whether the stun timer actually grew and only then start
			// a cooldown.
			hit.PreviousStunTime = (float)_stunTimer.GetValue(stunState);
			hit.StunBlocked = Plugin.Effects.StunCooldown.Value > 0f &&
				Stuns.TryGetValue(__0, out var cooling) &&
				Time.time < cooling.ReadyAt;
			// While on cooldown, the native stun flag is cleared so the original method does not
			// stun either. RestoreNativeStun marks it for restoring afterwards.
			if (hit.StunBlocked && _nativeStun.GetValue(__instance) is true)
			{
				hit.RestoreNativeStun = true;
				_nativeStun.SetValue(__instance, false);
			}
		}
		var damage = (int)_nativeDamage.GetValue(__instance);
		var launchMultiplier = Plugin.Effects.LaunchDamage.Value;
		// The `> 0d` test also rejects NaN. Math.Min keeps the floored product within int range
		// before the cast.
		if (launch > 0 && damage > 0 && launchMultiplier > 0d &&
			!double.IsInfinity(launchMultiplier))
		{
			hit.NativeDamage = damage;
			hit.ScaledDamage = (int)Math.Min(int.MaxValue,
				Math.Floor(damage * (launchMultiplier * launch)));
			_nativeDamage.SetValue(__instance, hit.ScaledDamage);
		}
		// Knockback needs Wings, two non-kinematic bodies and a player speed of at least 0.05 m/s
		// (squared 0.0025). Otherwise the native force stays untouched.
		if (level <= 0 || _tumbleBody.GetValue(tumble) is not Rigidbody playerBody ||
			playerBody == null || playerBody.isKinematic ||
			_enemyPhysics.GetValue(__0) is not Component physics || physics == null ||
			_enemyBody.GetValue(physics) is not Rigidbody targetBody ||
			targetBody == null || targetBody.isKinematic ||
			playerBody.linearVelocity.sqrMagnitude < .0025f)
		{
			return;
		}
		hit.PlayerBody = playerBody;
		hit.TargetBody = targetBody;
		hit.Velocity = playerBody.linearVelocity;
		hit.NativeForce = (float)_nativeForce.GetValue(__instance);
		// Native hit force is zeroed so the original push is replaced by the mod's impulse in
		// AfterHit.
		_nativeForce.SetValue(__instance, 0f);
	}

	/// <summary>
	/// Per-call record. The nullable NativeForce and NativeDamage are set only when the matching
	/// collider field was overwritten, which tells the finalizer what to restore.
	/// </summary>
	private sealed class Hit { internal int Level; internal Component Tumble = null!;
		internal Rigidbody? PlayerBody; internal Rigidbody? TargetBody;
		internal Vector3 Velocity; internal float? NativeForce;
		internal int? NativeDamage; internal int LaunchLevel;
		internal int ScaledDamage; internal bool StunBlocked;
		internal bool RestoreNativeStun; internal float PreviousStunTime; }

	private static void AfterHit(Component __instance, Component __0, bool __result,
		Hit __state)
	{
		// Runs only when EnemyHurt returned true.
		if (!__result || __state == null || __0 == null) return;
		if (_logHits())
		{
			if (__state.NativeDamage is { } nativeDamage)
				_log.LogInfo($"Tumble Launch Lv{__state.LaunchLevel}: {nativeDamage} -> {__state.ScaledDamage} enemy hit damage before resistance.");
		}
		// Launch-only hits stop here, after the damage was already scaled in the prefix.
		if (__state.Level <= 0) return;
		// An enemy whose current health is 0 or below gets no stun.
		var dead = _health.GetValue(__0) is Component enemyHealth &&
			enemyHealth != null && _healthCurrent.GetValue(enemyHealth) is int current &&
			current <= 0;
		var stunTime = 0f;
		if (!dead && !__state.StunBlocked && _stunState.GetValue(__0) is Component stunState &&
			stunState != null)
		{
			// Native stun time is added only when the collider's stun flag is on and the enemy's
			// type, as an int, is at most the collider's stun type. Example: native 2 s + 0.5 ×
			// level 3 = 3.5 s.
			var native = _nativeStun.GetValue(__instance) is true &&
				Convert.ToInt32(_enemyType.GetValue(__0)) <=
				Convert.ToInt32(_nativeStunType.GetValue(__instance));
			stunTime = (native
				? (float)_nativeStunTime.GetValue(__instance) : 0f) +
				Plugin.Effects.StunPerLevel.Value * __state.Level;
			if (stunTime > 0f) _setStun.Invoke(stunState, new object[] { stunTime });
			// The cooldown starts only if the timer rose above its pre-hit value, so a stun that
			// did not take hold does not block later ones.
			if ((float)_stunTimer.GetValue(stunState) > __state.PreviousStunTime)
				Stuns.GetValue(__0, _ => new StunCooldown()).ReadyAt =
					Time.time + Plugin.Effects.StunCooldown.Value;
		}
		var playerBody = __state.PlayerBody;
		var targetBody = __state.TargetBody;
		float appliedForce = 0f;
		if (playerBody != null && !playerBody.isKinematic && targetBody != null &&
			!targetBody.isKinematic)
		{
			// Example: player mass 1, enemy mass 4 gives a ratio of 0.5. At 6 m/s with level 2 and
			// a bonus of 1, that is 6 × 0.5 × 3 = 9 m/s added to the enemy.
			var massRatio = Mathf.Sqrt(playerBody.mass / targetBody.mass);
			var force = __state.Velocity * (massRatio *
				(1f + Plugin.Effects.KnockbackPerLevel.Value * __state.Level));
			// The force already uses the velocity captured in the prefix, so the player's motion
			// can be reset and zeroed here, stopping the player at impact.
			_resetMotion.Invoke(__state.Tumble, null);
			playerBody.linearVelocity = Vector3.zero;
			playerBody.angularVelocity = Vector3.zero;
			// VelocityChange ignores the enemy's mass. Mass only enters through the ratio above.
			targetBody.AddForce(force, ForceMode.VelocityChange);
			appliedForce = force.magnitude;
		}
		if (_logHits())
		{
			_log.LogInfo($"Wing Lv{__state.Level}: {__0.name}, knockback +{appliedForce:0.00} m/s, stun requested {stunTime:0.00} s.");
		}
	}

	/// <summary>
	/// Harmony finalizer. It restores only the fields the prefix recorded as overwritten, and a
	/// null state restores nothing.
	/// </summary>
	private static void RestoreNativeHitValues(Component __instance, Hit __state)
	{
		if (__state?.NativeForce is float force)
			_nativeForce.SetValue(__instance, force);
		if (__state?.NativeDamage is int damage)
			_nativeDamage.SetValue(__instance, damage);
		if (__state?.RestoreNativeStun == true)
			_nativeStun.SetValue(__instance, true);
	}

	internal static int LaunchLevel(Component tumble)
	{
		// Returns 0 when Launch is disabled, which makes BeforeHit skip damage scaling.
		return Plugin.Effects.LaunchEnabled.Value
			? (int)_launchLevel.GetValue(tumble) : 0;
	}

	internal static int WingLevel(Component avatar)
	{
		if (!Plugin.Effects.WingsEnabled.Value) return 0;
		return UpgradeLevel(avatar, _wingLevels);
	}

	/// <summary>
	/// The avatar's level in one of the `StatsManager` upgrade dictionaries, read the same way for
	/// Wings and Climb.
	/// </summary>
	internal static int UpgradeLevel(Component avatar, FieldInfo upgradeLevels)
	{
		// A missing stats instance, dictionary, Steam ID string or dictionary entry all yield
		// level 0.
		if (_stats.GetValue(null) is not object stats ||
			upgradeLevels.GetValue(stats) is not Dictionary<string, int> levels ||
			_steamId.Invoke(null, new object[] { avatar }) is not string steamId ||
			!levels.TryGetValue(steamId, out var level))
		{
			return 0;
		}
		return level;
	}

	internal static Type RequireType(string name) =>
		AccessTools.TypeByName(name) ?? throw new TypeLoadException(name);

	/// <summary>
	/// Both the field type and whether it is static must match exactly, so a mismatched field fails
	/// at install instead of during a hit.
	/// </summary>
	internal static FieldInfo Field(Type owner, string name, Type type, bool isStatic = false)
	{
		var field = AccessTools.Field(owner, name);
		return field?.FieldType == type && field.IsStatic == isStatic
			? field : throw new MissingFieldException(owner.FullName, name);
	}

	/// <summary>
	/// The argument types pick the overload, and the return type must match, otherwise
	/// MissingMethodException.
	/// </summary>
	internal static MethodInfo Method(Type owner, string name,
		Type result, params Type[] arguments)
	{
		var method = AccessTools.Method(owner, name, arguments);
		return method?.ReturnType == result
			? method : throw new MissingMethodException(owner.FullName, name);
	}

	private static HarmonyMethod Hook(string name) => new(typeof(ImpactPatch), name);

	/// <summary>
	/// Set once by Install. They stay null until then, and the hooks rely on being patched only
	/// after every one is assigned.
	/// </summary>
	private static FieldInfo _owner = null!;
	private static FieldInfo _avatarTumble = null!;
	private static FieldInfo _tumbleCollider = null!;
	private static FieldInfo _tumbling = null!;
	private static FieldInfo _tumbleBody = null!;
	private static FieldInfo _enemyPhysics = null!;
	private static FieldInfo _enemyBody = null!;
	private static FieldInfo _nativeForce = null!;
	private static FieldInfo _stunState = null!;
	private static FieldInfo _nativeStun = null!;
	private static FieldInfo _nativeStunTime = null!;
	private static FieldInfo _enemyType = null!;
	private static FieldInfo _nativeStunType = null!;
	private static FieldInfo _health = null!;
	private static FieldInfo _healthCurrent = null!;
	private static FieldInfo _stats = null!;
	private static FieldInfo _wingLevels = null!;
	private static FieldInfo _launchLevel = null!;
	private static FieldInfo _nativeDamage = null!;
	private static FieldInfo _stunTimer = null!;
	private static MethodInfo _steamId = null!;
	private static MethodInfo _resetMotion = null!;
	private static MethodInfo _setStun = null!;
	private static Func<bool> _hasAuthority = null!;
	private static Func<bool> _logHits = null!;
	private static ManualLogSource _log = null!;
}
