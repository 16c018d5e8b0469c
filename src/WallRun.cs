using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TumbleWingImpact
{
    /// <summary>
    /// Tumble Climb: a tumble that meets a wall in the air runs along it for a while, costing
    /// stamina and giving redirects back, and can jump off it.
    /// </summary>
    internal static class WallRun
    {
        private sealed class RunState
        {
            internal bool Running;
            /// <summary>
            /// Set by a run until the body leaves the wall or lands, so one contact gives one run.
            /// </summary>
            internal bool Spent;
            internal Vector3 Normal;
            internal float EndsAt;
            internal float NextRefundAt;
        }

        /// <summary>
        /// Keyed weakly by tumble, so state goes away with the tumble.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, RunState> States = new ConditionalWeakTable<Component, RunState>();
        private static FieldInfo _avatar, _avatarTumble, _isTumbling, _body, _colliders, _sprintSpeed, _energy, _energyDrain;
        private static FieldInfo _climbLevels;
        private static Func<bool> _logHits, _hasAuthority;
        private static int _wallMask;
        private static ManualLogSource _log;

        internal static void Install(Harmony harmony, ManualLogSource log, Func<bool> logHits)
        {
            Type playerController = ImpactPatch.RequireType("PlayerController");
            Type playerAvatar = ImpactPatch.RequireType("PlayerAvatar");
            Type playerTumble = ImpactPatch.RequireType("PlayerTumble");
            Type semiFunc = ImpactPatch.RequireType("SemiFunc");
            Type statsManager = ImpactPatch.RequireType("StatsManager");

            _avatar = ImpactPatch.Field(playerController, "playerAvatarScript", playerAvatar);
            _avatarTumble = ImpactPatch.Field(playerAvatar, "tumble", playerTumble);
            _isTumbling = ImpactPatch.Field(playerTumble, "isTumbling", typeof(bool));
            _body = ImpactPatch.Field(playerTumble, "rb", typeof(Rigidbody));
            _colliders = ImpactPatch.Field(playerTumble, "colliders", typeof(Collider[]));
            _sprintSpeed = ImpactPatch.Field(playerController, "SprintSpeed", typeof(float));
            _energy = ImpactPatch.Field(playerController, "EnergyCurrent", typeof(float));
            _energyDrain = ImpactPatch.Field(playerController, "EnergySprintDrain", typeof(float));
            _climbLevels = ImpactPatch.Field(statsManager, "playerUpgradeTumbleClimb", typeof(Dictionary<string, int>));
            _hasAuthority = (Func<bool>)ImpactPatch.Method(semiFunc, "IsMasterClientOrSingleplayer", typeof(bool)).CreateDelegate(typeof(Func<bool>));
            _wallMask = LayerMask.GetMask("Default", "PhysGrabObject");
            _log = log;
            _logHits = logHits;

            harmony.Patch(ImpactPatch.Method(playerController, "Update", typeof(void)), null, new HarmonyMethod(typeof(WallRun), "AfterControllerUpdate"));
        }

        internal static bool IsRunning(Component tumble) => States.TryGetValue(tumble, out RunState state) && state.Running;

        /// <summary>
        /// During a run: ends it and leaves the wall outward and upward, keeping the speed along
        /// the wall. Otherwise false, so the normal tumble jump runs.
        /// </summary>
        internal static bool TryJumpOff(Component tumble, Rigidbody body)
        {
            if (!States.TryGetValue(tumble, out RunState state) || !state.Running) return false;
            Vector3 along = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(body.linearVelocity, state.Normal), Vector3.up);
            body.linearVelocity = along + state.Normal * Plugin.Effects.WallJumpOutward.Value + Vector3.up * Plugin.Effects.WallJumpUpward.Value;
            End(state, $"jump-off at {body.linearVelocity.magnitude:0.00} m/s");
            return true;
        }

        internal static void EndForRedirect(Component tumble)
        {
            if (States.TryGetValue(tumble, out RunState state) && state.Running) End(state, "redirect");
        }

        private static void End(RunState state, string reason)
        {
            state.Running = false;
            if (_logHits()) _log.LogInfo($"Wall run ended: {reason}.");
        }

        private static void AfterControllerUpdate(Component __instance)
        {
            if (!_hasAuthority() || !(_avatar.GetValue(__instance) is Component avatar) || avatar == null
                || !(_avatarTumble.GetValue(avatar) is Component tumble) || tumble == null
                || !(_body.GetValue(tumble) is Rigidbody body) || body == null) return;
            RunState state = States.GetValue(tumble, key => new RunState());
            bool tumbling = _isTumbling.GetValue(tumble) is bool active && active;
            bool grounded = tumbling && TumbleJump.IsGrounded(tumble, body);
            if (!tumbling || grounded)
            {
                if (state.Running) End(state, tumbling ? "grounded" : "tumble ended");
                // Landing allows the next run; a tumble that ends on the wall does not.
                if (grounded) state.Spent = false;
                return;
            }
            // With no level, no run and nothing spent, a wall would change nothing: skip the rays.
            int level = ClimbLevel(avatar);
            if (level <= 0 && !state.Running && !state.Spent) return;
            float now = Time.time;
            Vector3? wall = FindWall(tumble, body, state);
            if (state.Running)
            {
                if (wall == null) End(state, "wall lost");
                else if (now >= state.EndsAt) End(state, "time up");
                else if ((float)_energy.GetValue(__instance) <= 0f) End(state, "stamina empty");
                else
                {
                    Hold(__instance, avatar, body, state, now);
                    return;
                }
            }
            if (wall == null)
            {
                state.Spent = false;
                return;
            }
            if (state.Spent || level <= 0) return;
            // Level 1 runs WallRunSecondsAtLevelOne; each level above adds the per-level seconds.
            float duration = Plugin.Effects.WallDuration.Value + Plugin.Effects.WallDurationPerLevel.Value * (level - 1);
            state.Running = true;
            state.Spent = true;
            state.Normal = wall.Value;
            state.EndsAt = now + duration;
            state.NextRefundAt = now + Plugin.Effects.WallRefundInterval.Value;
            if (_logHits()) _log.LogInfo($"Wall run started: Climb Lv{level}, {duration:0.0} s.");
            Refund(__instance, avatar, Plugin.Effects.WallEntryRefund.Value, "entry");
            Hold(__instance, avatar, body, state, now);
        }

        /// <summary>
        /// Keeps the body on the wall: no speed into or away from it and no falling. Only the
        /// shortfall to sprint speed times WallRunSprintMultiplier is added along the wall.
        /// </summary>
        private static void Hold(Component controller, Component avatar, Rigidbody body, RunState state, float now)
        {
            Vector3 velocity = Vector3.ProjectOnPlane(body.linearVelocity, state.Normal);
            velocity.y = Mathf.Max(0f, velocity.y);
            Vector3 along = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // From rest the run follows the aim along the wall.
            Vector3 direction = along.sqrMagnitude > 0.0001f ? along.normalized
                : Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(TumbleJump.AimDirection(avatar), state.Normal), Vector3.up).normalized;
            float minimum = (float)_sprintSpeed.GetValue(controller) * Plugin.Effects.WallSpeed.Value;
            body.linearVelocity = velocity + direction * Mathf.Max(0f, minimum - along.magnitude);
            // Stamina drains at the sprint drain per second times WallRunStaminaMultiplier.
            float energy = (float)_energy.GetValue(controller) - (float)_energyDrain.GetValue(controller) * Plugin.Effects.WallStaminaRate.Value * Time.deltaTime;
            _energy.SetValue(controller, Mathf.Max(0f, energy));
            float interval = Plugin.Effects.WallRefundInterval.Value;
            if (interval > 0f && now >= state.NextRefundAt)
            {
                state.NextRefundAt = now + interval;
                Refund(controller, avatar, Plugin.Effects.WallPeriodicRefund.Value, "interval");
            }
        }

        private static void Refund(Component controller, Component avatar, int count, string reason)
        {
            if (TumbleJump.TryRefundRedirect(controller, avatar, count, out int remaining) && _logHits())
                _log.LogInfo($"Wall run {reason} refund: {remaining} redirects remaining.");
        }

        /// <summary>
        /// Short horizontal rays from the tumble's colliders: into the wall during a run, else
        /// along the motion and to both sides. A wall's normal is within about 17 degrees of
        /// horizontal; hits on this body and collider are skipped, as in IsGrounded.
        /// </summary>
        private static Vector3? FindWall(Component tumble, Rigidbody body, RunState state)
        {
            if (!(_colliders.GetValue(tumble) is Collider[] colliders)) return null;
            Vector3 forward = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            Vector3[] directions = state.Running ? new[] { -state.Normal } : new[] { forward, side, -side };
            foreach (Collider collider in colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                Bounds bounds = collider.bounds;
                // Reaches the collider's wider horizontal half plus 0.1 m.
                float reach = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.1f;
                foreach (Vector3 direction in directions)
                {
                    if (direction.sqrMagnitude < 0.01f) continue;
                    foreach (RaycastHit hit in Physics.RaycastAll(bounds.center, direction, reach, _wallMask, QueryTriggerInteraction.Ignore))
                        if (Mathf.Abs(hit.normal.y) < 0.3f && hit.rigidbody != body && hit.collider != collider) return hit.normal;
                }
            }
            return null;
        }

        /// <summary>
        /// Read as ImpactPatch.WingLevel reads Wings: 0 when Climb is disabled or has no entry.
        /// </summary>
        private static int ClimbLevel(Component avatar) => Plugin.Effects.ClimbEnabled.Value ? ImpactPatch.UpgradeLevel(avatar, _climbLevels) : 0;
    }
}
