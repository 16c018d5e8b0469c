// Stand-in for the host program: the part of the BepInEx loader that creates the plug-in, and the
// engine's player loop that calls Awake and each frame's methods. It builds a small scene (floor,
// wall, one player, one enemy) and runs one frame per command-line word.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Host
{
	public const float Frame = 0.02f, PlayerHalfHeight = 0.4f, Gravity = 9.81f;
	public static PlayerController Player = null!;
	public static Enemy Enemy = null!;
	public static object Plugin = null!;

	public static void Main(string[] args)
	{
		Load();
		var levels = args.Where(word => word.Contains('='))
			.ToDictionary(word => word.Split('=')[0], word => int.Parse(word.Split('=')[1]));
		Build(levels.GetValueOrDefault("wings"), levels.GetValueOrDefault("launch"),
			levels.GetValueOrDefault("climb"));
		foreach (var word in args.Where(word => !word.Contains('=')))
		{
			Step(word);
			var tumble = Player.playerAvatarScript.tumble;
			var body = tumble.isTumbling ? tumble.rb : Player.rb;
			Console.WriteLine($"frame {Time.frameCount} {word,-6} tumbling={tumble.isTumbling} " +
				$"position {body.position} velocity {body.linearVelocity} | enemy health " +
				$"{Enemy.Health.healthCurrent} stun {Enemy.StateStunned.stunTimer:0.00} s " +
				$"velocity {Enemy.Rigidbody.rb.linearVelocity}");
		}
	}

	/// <summary>
	/// As the loader does: finds the [BepInPlugin] class in TumbleWingImpact.dll, creates it and
	/// calls its Awake.
	/// </summary>
	public static void Load()
	{
		var file = Path.Combine(AppContext.BaseDirectory, "TumbleWingImpact.dll");
		var type = Assembly.LoadFrom(file).GetTypes()
			.Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
		Plugin = Activator.CreateInstance(type)!;
		Call(Plugin, "Awake");
	}

	/// <summary>Calls a method the way the engine does, whatever its access.</summary>
	public static object? Call(object target, string method, params object[] args) =>
		target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
			BindingFlags.NonPublic)!.Invoke(target, args);

	public static void Build(int wings, int launch, int climb)
	{
		Physics.colliders.Clear();
		SemiFunc.pressed = null;
		_ = new Collider { name = "Floor", center = new Vector3(0f, -0.5f, 0f),
			size = new Vector3(40f, 1f, 40f) };
		// The wall's face is 0.45 m beside the player's side, within the reach of a wall ray.
		_ = new Collider { name = "Wall", center = new Vector3(1.5f, 2f, 0f),
			size = new Vector3(0.2f, 4f, 40f) };
		var avatar = new PlayerAvatar { name = "Player", steamID = "player" };
		var tumble = new PlayerTumble { tumbleLaunch = launch };
		tumble.colliders = new[] { new Collider { attachedRigidbody = tumble.rb,
			size = Vector3.one * (2f * PlayerHalfHeight) } };
		tumble.hurtCollider.playerCausingHurtOverride = avatar;
		tumble.physGrabObject.rb = tumble.rb;
		avatar.tumble = tumble;
		avatar.upgradeTumbleWingsLogic = new ItemUpgradePlayerTumbleWingsLogic { playerAvatar = avatar };
		Player = new PlayerController { playerAvatarScript = avatar };
		Player.rb.position = new Vector3(0.95f, PlayerHalfHeight, 0f);
		tumble.playerController = Player;
		StatsManager.instance.playerUpgradeTumbleWings["player"] = wings;
		StatsManager.instance.playerUpgradeTumbleClimb["player"] = climb;
		Enemy = new Enemy { name = "Enemy" };
		Enemy.Rigidbody.rb.position = new Vector3(-2f, 0.5f, 0f);
		Enemy.Rigidbody.rb.mass = 4f;
	}

	/// <summary>
	/// One frame: the word's key is down (`hit` makes the tumble's hurt collider hit the enemy,
	/// `wings` spreads the wings as the game does in flight), the game's per-frame methods run,
	/// then each body moves by its velocity under gravity and rests on the floor.
	/// </summary>
	public static void Step(string word)
	{
		Time.frameCount++;
		Time.time += Frame;
		Time.deltaTime = Time.fixedDeltaTime = Frame;
		SemiFunc.pressed = word == "jump" ? InputKey.Jump : word == "tumble" ? InputKey.Tumble : null;
		var avatar = Player.playerAvatarScript;
		if (word == "hit") Call(avatar.tumble.hurtCollider, "EnemyHurt", Enemy);
		if (word == "wings") avatar.upgradeTumbleWingsVisualsActive = true;
		Call(Player, "Update");
		Call(avatar.upgradeTumbleWingsLogic, "Update");
		Call(Enemy.StateStunned, "Update");
		Call(avatar.upgradeTumbleWingsLogic, "FixedUpdate");
		Call(avatar.tumble.physGrabObject, "FixedUpdate");
		Move(avatar.tumble.isTumbling ? avatar.tumble.rb : Player.rb, PlayerHalfHeight);
		Move(Enemy.Rigidbody.rb, 0.5f);
	}

	private static void Move(Rigidbody body, float halfHeight)
	{
		if (body.isKinematic) return;
		if (body.useGravity) body.linearVelocity += Vector3.down * (Gravity * Frame);
		body.position += body.linearVelocity * Frame;
		if (body.position.y >= halfHeight) return;
		body.position = new Vector3(body.position.x, halfHeight, body.position.z);
		body.linearVelocity = new Vector3(body.linearVelocity.x, Mathf.Max(0f, body.linearVelocity.y),
			body.linearVelocity.z);
	}
}
