// Stand-in for the game's own classes (Assembly-CSharp.dll), which are not on these machines: the
// fields and methods that the plug-in looks up by name, with their exact types, and plain native
// behaviour. Methods that the plug-in patches are kept from inlining, so a patch always runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public enum InputKey { Jump, Tumble }

public static class SemiFunc
{
	// The host sets the key pressed this frame and whether this machine has authority.
	public static InputKey? pressed;
	public static bool isMaster = true;

	public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
	public static bool IsMasterClientOrSingleplayer() => isMaster;
	public static bool InputDown(InputKey key) => pressed == key;
	public static bool NoTextInputsActive() => true;
}

public class StatsManager : MonoBehaviour
{
	public static StatsManager instance = new StatsManager();
	public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
	public Dictionary<string, int> playerUpgradeTumbleClimb = new Dictionary<string, int>();
}

public class PlayerAvatar : MonoBehaviour
{
	public PlayerTumble tumble;
	public PlayerLocalCamera localCamera = new PlayerLocalCamera();
	public PlayerHealth playerHealth = new PlayerHealth();
	public bool deadSet, isDisabled, upgradeTumbleWingsVisualsActive;
	internal string steamID = "";
	public ItemUpgradePlayerTumbleWingsLogic upgradeTumbleWingsLogic;

	// Plays the jump effects only.
	public void Jump(bool _powerupEffect) { }
}

public class PlayerLocalCamera : MonoBehaviour
{
	public Transform GetOverrideTransform() => transform;
}

public class PlayerHealth : MonoBehaviour
{
	public bool hurtFreeze;
	public float hurtFreezeTimer;
}

public class PlayerController : MonoBehaviour
{
	public Rigidbody rb = new Rigidbody();
	public PlayerAvatar playerAvatarScript;
	public float SprintSpeed = 5f, JumpForce = 6f, antiGravityTimer, tumbleInputDisableTimer,
		InputDisableTimer, EnergyCurrent = 40f, EnergySprintDrain = 8f;
	public int JumpExtra = 1, JumpExtraCurrent = 1;
	public bool JumpFirst;

	public void AntiGravity(float _timer) => antiGravityTimer = _timer;

	/// <summary>
	/// Starts a tumble on the Tumble key and ends one on Jump or Tumble, unless the input timers
	/// block it; gravity waits while the anti-gravity timer runs.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		antiGravityTimer = Mathf.Max(0f, antiGravityTimer - Time.deltaTime);
		tumbleInputDisableTimer = Mathf.Max(0f, tumbleInputDisableTimer - Time.deltaTime);
		InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
		rb.useGravity = antiGravityTimer <= 0f;
		var tumble = playerAvatarScript.tumble;
		if (InputDisableTimer > 0f || tumbleInputDisableTimer > 0f) return;
		var start = !tumble.isTumbling && SemiFunc.InputDown(InputKey.Tumble);
		if (start || tumble.isTumbling &&
			(SemiFunc.InputDown(InputKey.Jump) || SemiFunc.InputDown(InputKey.Tumble)))
		{
			tumble.TumbleRequest(start, true);
			tumbleInputDisableTimer = 0.25f;
		}
	}
}

public class PlayerTumble : MonoBehaviour
{
	public bool isTumbling, tumbleOverride;
	public Rigidbody rb = new Rigidbody();
	public Collider[] colliders;
	public HurtCollider hurtCollider = new HurtCollider();
	public PhysGrabObject physGrabObject = new PhysGrabObject();
	public int tumbleLaunch;
	public float tumbleOverrideTimer, tumbleStunTimer;
	public PlayerController playerController;

	/// <summary>
	/// The tumble body takes the standing body's place and motion, and hands them back at the end.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void TumbleRequest(bool _isTumbling, bool _playerInput)
	{
		if (isTumbling == _isTumbling) return;
		var standing = playerController.rb;
		var (from, to) = _isTumbling ? (standing, rb) : (rb, standing);
		to.position = from.position;
		to.linearVelocity = from.linearVelocity;
		standing.isKinematic = _isTumbling;
		isTumbling = _isTumbling;
	}

	// The master applies the force as an impulse.
	public void TumbleForce(Vector3 _force) => rb.AddForce(_force, ForceMode.Impulse);

	public void TumbleMotionReset()
	{
		rb.linearVelocity = Vector3.zero;
		rb.angularVelocity = Vector3.zero;
	}
}

public class PhysGrabber : MonoBehaviour { }

public class PhysGrabObject : MonoBehaviour
{
	public float timerZeroGravity;
	public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
	public Rigidbody rb;

	public void OverrideZeroGravity(float _time) => timerZeroGravity = _time;

	// Gravity comes back when the zero-gravity timer runs out.
	private void FixedUpdate()
	{
		if (timerZeroGravity <= 0f) return;
		timerZeroGravity -= Time.fixedDeltaTime;
		if (timerZeroGravity <= 0f) rb.useGravity = true;
	}
}

public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
	public const float NativeTurnRadiansPerSecond = 2f, FlightSeconds = 4f;
	internal float tumbleWingTimer = 1f;
	public PlayerAvatar playerAvatar;

	// The meter drains while the wings show; an empty meter folds them.
	private void Update()
	{
		if (!playerAvatar.upgradeTumbleWingsVisualsActive) return;
		tumbleWingTimer = Mathf.Max(0f, tumbleWingTimer - Time.deltaTime / FlightSeconds);
		if (tumbleWingTimer <= 0f) playerAvatar.upgradeTumbleWingsVisualsActive = false;
	}

	/// <summary>
	/// Native wing flight: turns the tumble body toward the camera aim and pushes it forward.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void FixedUpdate()
	{
		var tumble = playerAvatar.tumble;
		if (!SemiFunc.IsMasterClientOrSingleplayer() || !tumble.isTumbling ||
			!playerAvatar.upgradeTumbleWingsVisualsActive) return;
		var aim = playerAvatar.localCamera.GetOverrideTransform().forward;
		var velocity = tumble.rb.linearVelocity;
		tumble.rb.linearVelocity = Vector3.RotateTowards(velocity, aim * velocity.magnitude,
			NativeTurnRadiansPerSecond * Time.fixedDeltaTime, 0f) + aim * Time.fixedDeltaTime;
	}
}

public class HurtCollider : MonoBehaviour
{
	public PlayerAvatar playerCausingHurtOverride;
	public int enemyDamage = 10;
	public float enemyHitForce = 5f, enemyStunTime = 2f;
	public bool enemyStun = true;
	public EnemyType enemyStunType = EnemyType.Medium;

	/// <summary>Stuns, pushes the enemy away from the player, then deals the damage.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool EnemyHurt(Enemy _enemy)
	{
		if (enemyStun && _enemy.Type <= enemyStunType) _enemy.StateStunned.Set(enemyStunTime);
		var body = _enemy.Rigidbody.rb;
		var away = body.position - playerCausingHurtOverride.tumble.rb.position;
		body.AddForce(away.normalized * enemyHitForce, ForceMode.Impulse);
		_enemy.Health.healthCurrent -= enemyDamage;
		return true;
	}
}

public class Enemy : MonoBehaviour
{
	public EnemyRigidbody Rigidbody = new EnemyRigidbody();
	public EnemyStateStunned StateStunned = new EnemyStateStunned();
	public EnemyHealth Health = new EnemyHealth();
	public EnemyType Type = EnemyType.Medium;
}

public class EnemyRigidbody : MonoBehaviour
{
	public Rigidbody rb = new Rigidbody();
}

public class EnemyHealth : MonoBehaviour
{
	public int healthCurrent = 100;
}

public class EnemyStateStunned : MonoBehaviour
{
	public float stunTimer;

	// A shorter stun never cuts a longer one.
	public void Set(float time)
	{
		if (time > stunTimer) stunTimer = time;
	}

	private void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}
