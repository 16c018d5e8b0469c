using System;
using System.IO;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide and the game's statics are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TumbleWingImpact.Tests;

/// <summary>
/// Loads the plug-in once per run through the host, after writing a settings file for it, and
/// builds a fresh scene for each test.
/// </summary>
internal static class Game
{
	internal static readonly string ConfigPath =
		Path.Combine("BepInEx", "config", "quavito.tumblewingimpact.cfg");
	internal static readonly StringWriter Log = new();
	internal static readonly string InstallLog;

	static Game()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
		File.WriteAllText(ConfigPath,
			"[Diagnostics]\nLogHits = true\n\n[Tumble Wings]\nStunCooldownSeconds = 500\n");
		Console.SetOut(Log);
		Host.Load();
		InstallLog = Log.ToString();
	}

	internal static PlayerTumble Tumble => Host.Player.playerAvatarScript.tumble;

	internal static void Start(int wings = 0, int launch = 0, int climb = 0)
	{
		Host.Build(wings, launch, climb);
		Log.GetStringBuilder().Clear();
	}

	internal static void Frames(params string[] words)
	{
		foreach (var word in words) Host.Step(word);
	}

	internal static void Hit() => Host.Call(Tumble.hurtCollider, "EnemyHurt", Host.Enemy);

	internal static void AssertVector(Vector3 expected, Vector3 actual)
	{
		Assert.Equal(expected.x, actual.x, 3);
		Assert.Equal(expected.y, actual.y, 3);
		Assert.Equal(expected.z, actual.z, 3);
	}
}
