using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TumbleWingImpact
{
    /// <summary>
    /// Steers wing flight: each physics step the tumble body's velocity turns toward the aim at a
    /// fixed rate, never slower than the minimum flight speed. Also refills the wing meter.
    /// </summary>
    internal static class WingFlight
    {
        private static FieldInfo _avatarLogic, _wingTimer, _logicAvatar, _wingsShown, _avatarTumble, _isTumbling, _body;
        private static Func<bool> _logHits, _hasAuthority;
        private static ManualLogSource _log;

        internal static void Install(Harmony harmony, ManualLogSource log, Func<bool> logHits)
        {
            Type wingsLogic = ImpactPatch.RequireType("ItemUpgradePlayerTumbleWingsLogic");
            Type playerAvatar = ImpactPatch.RequireType("PlayerAvatar");
            Type playerTumble = ImpactPatch.RequireType("PlayerTumble");
            Type semiFunc = ImpactPatch.RequireType("SemiFunc");

            _avatarLogic = ImpactPatch.Field(playerAvatar, "upgradeTumbleWingsLogic", wingsLogic);
            _wingTimer = ImpactPatch.Field(wingsLogic, "tumbleWingTimer", typeof(float));
            _logicAvatar = ImpactPatch.Field(wingsLogic, "playerAvatar", playerAvatar);
            _wingsShown = ImpactPatch.Field(playerAvatar, "upgradeTumbleWingsVisualsActive", typeof(bool));
            _avatarTumble = ImpactPatch.Field(playerAvatar, "tumble", playerTumble);
            _isTumbling = ImpactPatch.Field(playerTumble, "isTumbling", typeof(bool));
            _body = ImpactPatch.Field(playerTumble, "rb", typeof(Rigidbody));
            _hasAuthority = (Func<bool>)ImpactPatch.Method(semiFunc, "IsMasterClientOrSingleplayer", typeof(bool)).CreateDelegate(typeof(Func<bool>));
            _log = log;
            _logHits = logHits;

            harmony.Patch(ImpactPatch.Method(wingsLogic, "FixedUpdate", typeof(void)), new HarmonyMethod(typeof(WingFlight), "BeforeFlight"), new HarmonyMethod(typeof(WingFlight), "AfterFlight"));
        }

        /// <summary>
        /// Keeps the velocity from before native flight when the mod steers this step; a null
        /// state leaves the native result, as TurnSpeed 0 does.
        /// </summary>
        private static void BeforeFlight(Component __instance, out Vector3? __state)
        {
            __state = null;
            if (Plugin.Effects.TurnSpeed.Value <= 0f || !_hasAuthority()) return;
            if (!(_logicAvatar.GetValue(__instance) is Component avatar) || avatar == null || !(_wingsShown.GetValue(avatar) is bool shown && shown)) return;
            if (!(_avatarTumble.GetValue(avatar) is Component tumble) || tumble == null || !(_isTumbling.GetValue(tumble) is bool tumbling && tumbling)) return;
            if (!(_body.GetValue(tumble) is Rigidbody body) || body == null || body.isKinematic || ImpactPatch.WingLevel(avatar) <= 0) return;
            __state = body.linearVelocity;
        }

        private static void AfterFlight(Component __instance, Vector3? __state)
        {
            if (!(__state is Vector3 velocity)) return;
            Component avatar = (Component)_logicAvatar.GetValue(__instance);
            Rigidbody body = (Rigidbody)_body.GetValue(_avatarTumble.GetValue(avatar));
            Vector3 aim = TumbleJump.AimDirection(avatar).normalized;
            // The turn starts from the velocity before native flight, so only the mod's rate
            // counts: 480 degrees per second over a 0.02 s step turns 9.6 degrees.
            float maxTurn = Plugin.Effects.TurnSpeed.Value * Mathf.Deg2Rad * Time.fixedDeltaTime;
            Vector3 direction = velocity.sqrMagnitude < 0.0001f ? aim : Vector3.RotateTowards(velocity.normalized, aim, maxTurn, 0f);
            float speed = Mathf.Max(velocity.magnitude, Plugin.Effects.MinimumFlightSpeed.Value);
            body.linearVelocity = direction * speed;
            if (_logHits()) _log.LogInfo($"Wing steering: turned {Vector3.Angle(velocity, direction):0.0} degrees toward the aim at {speed:0.00} m/s.");
        }

        /// <summary>
        /// Raises the wing meter to at least WingRefillFraction and never lowers it. Nothing
        /// happens for an avatar without wing logic, or when the lookups never ran.
        /// </summary>
        internal static void Refill(Component avatar)
        {
            if (_wingTimer == null || !(_avatarLogic.GetValue(avatar) is Component logic) || logic == null) return;
            float refill = Plugin.Effects.WingRefill.Value;
            if ((float)_wingTimer.GetValue(logic) < refill) _wingTimer.SetValue(logic, refill);
        }
    }
}
