/*
 * BepInEx entry point that binds the settings and installs the patches in dependency order. The
 * impact patch goes first; if it throws, every patch under this Harmony id is removed and nothing
 * else installs. TumbleJump installs only after the impact patch succeeds, and WingFlight and
 * WallRun only when TumbleJump.Installed is true. Each later failure is logged as a warning
 * without undoing earlier patches.
 */
using BepInEx;
using HarmonyLib;

namespace TumbleWingImpact;

[BepInPlugin(Id, "Tumble Wing Impact", "0.1.19")]
public sealed class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// Assigned in Awake before any Install call, because the hooks read it on every hit.
	/// </summary>
	internal static EffectSettings Effects { get; private set; } = null!;

	private const string Id = "quavito.tumblewingimpact";
	private Harmony? _harmony;

	private void Awake()
	{
		var logHits = Config.Bind("Diagnostics", "LogHits", false,
			"Log each Tumble Wing impact.");
		Effects = new EffectSettings(Config);
		var harmony = new Harmony(Id);
		try
		{
			// The lambda reads the config entry on each call, so toggling LogHits applies
			// immediately.
			ImpactPatch.Install(harmony, Logger, () => logHits.Value);
			_harmony = harmony;
			Logger.LogInfo("Tumble Wing Impact installed.");
		}
		catch (System.Exception error)
		{
			// Removes any patches applied before the failure.
			harmony.UnpatchAll(harmony.Id);
			Logger.LogWarning($"Tumble Wing Impact unavailable: {error.Message}");
		}

		if (_harmony != null)
		{
			try
			{
				TumbleJump.Install(harmony, Logger, () => logHits.Value);
			}
			catch (System.Exception error)
			{
				Logger.LogWarning($"Tumble jump unavailable: {error.Message}");
			}

			if (TumbleJump.Installed)
			{
				try
				{
					WingFlight.Install(harmony, Logger, () => logHits.Value);
				}
				catch (System.Exception error)
				{
					Logger.LogWarning(
						$"Tumble Wing steering unavailable: {error.Message}");
				}

				try
				{
					WallRun.Install(harmony, Logger, () => logHits.Value);
				}
				catch (System.Exception error)
				{
					Logger.LogWarning(
						$"Tumble Climb wall run unavailable: {error.Message}");
				}
			}
		}
	}

	/// <summary>
	/// Only unpatches when the impact patch installed, since that is the only case that sets
	/// _harmony.
	/// </summary>
	private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
}
