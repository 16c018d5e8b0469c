/*
 * Adds jumping and mid-air redirects while tumbling for players with a wing level, by hooking
 * PlayerController.Update before and after, and PlayerTumble.TumbleRequest. The Update prefix
 * reads input during a tumble: the tumble key redirects the tumble body toward the camera aim at
 * once, while the jump key only reserves a jump for the current frame. The Update postfix turns
 * that reservation into a (false, true) tumble request with an upward velocity. Once the avatar
 * stands, UpdateStanding hands that velocity to the standing body, starts zero gravity and opens a
 * window in which re-tumbling pushes the player forward. Per-controller progress lives in a weakly
 * keyed JumpState, and frame-stamped static markers let the TumbleRequest prefix block (false,
 * true) requests on redirect and reservation frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TumbleWingImpact
{
    internal static class TumbleJump
    {
        /// <summary>
        /// Progress for one PlayerController, kept across frames from a tumble, through the
        /// standing jump, to an optional re-tumble.
        /// </summary>
        private sealed class JumpState
        {
            /// <summary>
            /// Extra (air) jumps still available. It is refilled from JumpExtra on ground contact
            /// and mirrored into JumpExtraCurrent.
            /// </summary>
            internal int Remaining;
            /// <summary>
            /// Redirects spent in this tumble sequence. It resets only when the state is removed
            /// and recreated.
            /// </summary>
            internal int RedirectsUsed;
            /// <summary>
            /// Time before which ground contact does not refill extra jumps and, outside a
            /// re-tumble window, a jump cannot be reserved.
            /// </summary>
            internal float ReadyAt;
            internal bool Extra;
            /// <summary>
            /// Nonzero while a jump exit is pending. Redirects, new reservations and postfix tumble
            /// handling wait until it passes or UpdateStanding clears it.
            /// </summary>
            internal float ExitDeadline;
            /// <summary>
            /// End of the window after a released jump in which tumbling again applies the
            /// air-tumble velocity. Zero means no window.
            /// </summary>
            internal float RetumbleDeadline;
            internal float GravityDeadline;
            /// <summary>
            /// Velocity computed when the jump is reserved and given to the standing body when the
            /// tumble ends.
            /// </summary>
            internal Vector3 JumpVelocity;
            /// <summary>
            /// Latest standing-body velocity during the re-tumble window, used as the base for the
            /// re-tumble velocity.
            /// </summary>
            internal Vector3 StandingVelocity;
        }

        /// <summary>
        /// Seconds after a released jump before ground contact counts again.
        /// </summary>
        private const float JumpInterval = 0.18f;
        /// <summary>
        /// Keyed weakly by controller, so a state never keeps a destroyed controller alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, JumpState> States = new ConditionalWeakTable<Component, JumpState>();
        private static FieldInfo _avatar, _avatarTumble, _isTumbling, _body, _colliders, _dead, _disabled;
        private static FieldInfo _jumpForce, _extraCapacity, _extraRemaining, _firstJump;
        private static FieldInfo _physGrabObject, _grabbers;
        private static FieldInfo _standingBody, _tumbleInputCooldown, _overrideTime, _stunTime, _override;
        private static FieldInfo _antiGravityTimer, _tumbleZeroGravityTimer, _sprintSpeed, _camera, _inputDisabled;
        private static FieldInfo _health, _hurtFreeze, _hurtFreezeTimer;
        private static MethodInfo _inputDown, _tumbleForce, _jumpSound, _requestTumble, _antiGravity, _zeroGravity;
        private static MethodInfo _aimTransform;
        private static MethodInfo _resetMotion;
        private static Func<bool> _noTextInput, _logHits, _hasAuthority;
        private static object[] _jumpKey, _tumbleKey;
        /// <summary>
        /// Frame stamps start at -1 so no frame matches before the first redirect or reservation.
        /// Each is a single static slot, so a second assignment in one frame replaces the first.
        /// </summary>
        private static int _redirectFrame = -1;
        private static int _reservedJumpFrame = -1;
        private static Component _redirectedTumble, _reservedJump;
        private static int _groundMask;
        private static ManualLogSource _log;
        internal static bool Installed { get; private set; }

        internal static void Install(Harmony harmony, ManualLogSource log, Func<bool> logHits)
        {
            Type playerController = ImpactPatch.RequireType("PlayerController");
            Type playerAvatar = ImpactPatch.RequireType("PlayerAvatar");
            Type playerTumble = ImpactPatch.RequireType("PlayerTumble");
            Type semiFunc = ImpactPatch.RequireType("SemiFunc");
            Type inputKey = ImpactPatch.RequireType("InputKey");
            Type physGrabObject = ImpactPatch.RequireType("PhysGrabObject");
            Type physGrabber = ImpactPatch.RequireType("PhysGrabber");
            Type localCamera = ImpactPatch.RequireType("PlayerLocalCamera");
            Type playerHealth = ImpactPatch.RequireType("PlayerHealth");

            _avatar = ImpactPatch.Field(playerController, "playerAvatarScript", playerAvatar);
            _avatarTumble = ImpactPatch.Field(playerAvatar, "tumble", playerTumble);
            _isTumbling = ImpactPatch.Field(playerTumble, "isTumbling", typeof(bool));
            _body = ImpactPatch.Field(playerTumble, "rb", typeof(Rigidbody));
            _standingBody = ImpactPatch.Field(playerController, "rb", typeof(Rigidbody));
            _sprintSpeed = ImpactPatch.Field(playerController, "SprintSpeed", typeof(float));
            _camera = ImpactPatch.Field(playerAvatar, "localCamera", localCamera);
            _antiGravityTimer = ImpactPatch.Field(playerController, "antiGravityTimer", typeof(float));
            _tumbleInputCooldown = ImpactPatch.Field(playerController, "tumbleInputDisableTimer", typeof(float));
            _inputDisabled = ImpactPatch.Field(playerController, "InputDisableTimer", typeof(float));
            _overrideTime = ImpactPatch.Field(playerTumble, "tumbleOverrideTimer", typeof(float));
            _stunTime = ImpactPatch.Field(playerTumble, "tumbleStunTimer", typeof(float));
            _override = ImpactPatch.Field(playerTumble, "tumbleOverride", typeof(bool));
            _colliders = ImpactPatch.Field(playerTumble, "colliders", typeof(Collider[]));
            _dead = ImpactPatch.Field(playerAvatar, "deadSet", typeof(bool));
            _disabled = ImpactPatch.Field(playerAvatar, "isDisabled", typeof(bool));
            _health = ImpactPatch.Field(playerAvatar, "playerHealth", playerHealth);
            _hurtFreeze = ImpactPatch.Field(playerHealth, "hurtFreeze", typeof(bool));
            _hurtFreezeTimer = ImpactPatch.Field(playerHealth, "hurtFreezeTimer", typeof(float));
            _jumpForce = ImpactPatch.Field(playerController, "JumpForce", typeof(float));
            _extraCapacity = ImpactPatch.Field(playerController, "JumpExtra", typeof(int));
            _extraRemaining = ImpactPatch.Field(playerController, "JumpExtraCurrent", typeof(int));
            _firstJump = ImpactPatch.Field(playerController, "JumpFirst", typeof(bool));
            _physGrabObject = ImpactPatch.Field(playerTumble, "physGrabObject", physGrabObject);
            _tumbleZeroGravityTimer = ImpactPatch.Field(physGrabObject, "timerZeroGravity", typeof(float));
            _grabbers = ImpactPatch.Field(physGrabObject, "playerGrabbing", typeof(List<>).MakeGenericType(physGrabber));
            _inputDown = ImpactPatch.Method(semiFunc, "InputDown", typeof(bool), inputKey);
            // The static SemiFunc checks are bound once as delegates, so per-frame calls skip
            // reflection Invoke.
            _noTextInput = (Func<bool>)ImpactPatch.Method(semiFunc, "NoTextInputsActive", typeof(bool)).CreateDelegate(typeof(Func<bool>));
            _hasAuthority = (Func<bool>)ImpactPatch.Method(semiFunc, "IsMasterClientOrSingleplayer", typeof(bool)).CreateDelegate(typeof(Func<bool>));
            _tumbleForce = ImpactPatch.Method(playerTumble, "TumbleForce", typeof(void), typeof(Vector3));
            _requestTumble = ImpactPatch.Method(playerTumble, "TumbleRequest", typeof(void), typeof(bool), typeof(bool));
            _resetMotion = ImpactPatch.Method(playerTumble, "TumbleMotionReset", typeof(void));
            _jumpSound = ImpactPatch.Method(playerAvatar, "Jump", typeof(void), typeof(bool));
            _antiGravity = ImpactPatch.Method(playerController, "AntiGravity", typeof(void), typeof(float));
            _zeroGravity = ImpactPatch.Method(physGrabObject, "OverrideZeroGravity", typeof(void), typeof(float));
            _aimTransform = ImpactPatch.Method(localCamera, "GetOverrideTransform", typeof(Transform));
            // The argument arrays are built once and reused for every InputDown call.
            _jumpKey = new object[] { Enum.Parse(inputKey, "Jump") };
            _tumbleKey = new object[] { Enum.Parse(inputKey, "Tumble") };
            // Only these layers count as ground for IsGrounded.
            _groundMask = LayerMask.GetMask("Default", "PhysGrabObject");
            _log = log;
            _logHits = logHits;

            // Every field and method above is resolved before the patches that use them are
            // applied.
            harmony.Patch(ImpactPatch.Method(playerController, "Update", typeof(void)), new HarmonyMethod(typeof(TumbleJump), "BeforeControllerUpdate"), new HarmonyMethod(typeof(TumbleJump), "AfterControllerUpdate"));
            harmony.Patch(_requestTumble, new HarmonyMethod(typeof(TumbleJump), "KeepRedirectTumbling"), null);
            Installed = true;
        }

        /// <summary>
        /// Runs before the game's controller update. Nothing happens unless input is live, the
        /// avatar is alive and enabled, and it is tumbling with a body.
        /// </summary>
        private static void BeforeControllerUpdate(Component __instance)
        {
            if (Cursor.visible || !_noTextInput() || (float)_inputDisabled.GetValue(__instance) > 0f) return;
            Component avatar = _avatar.GetValue(__instance) as Component;
            if (avatar == null || (_dead.GetValue(avatar) is bool dead && dead) || (_disabled.GetValue(avatar) is bool disabled && disabled)) return;
            Component tumble = _avatarTumble.GetValue(avatar) as Component;
            if (tumble == null || !(_isTumbling.GetValue(tumble) is bool tumbling && tumbling)) return;
            Rigidbody body = _body.GetValue(tumble) as Rigidbody;
            if (body == null) return;

            // A jump press never falls through to the redirect code, even when nothing comes of
            // it.
            if (_inputDown.Invoke(null, _jumpKey) is bool jump && jump)
            {
                // A wall jump consumes the press, and marking the frame stops the tumble from
                // being ended this frame.
                if (WallRun.TryJumpOff(tumble, body))
                {
                    KeepTumblingThisFrame(tumble);
                    return;
                }
                // Only the reservation happens here. AfterControllerUpdate performs the jump later
                // in the same frame.
                if (ImpactPatch.WingLevel(avatar) > 0 && CanReserveJump(__instance, tumble, body))
                {
                    _reservedJump = tumble;
                    _reservedJumpFrame = Time.frameCount;
                }
                return;
            }
            if (!(_inputDown.Invoke(null, _tumbleKey) is bool tumbleInput) || !tumbleInput) return;
            int wingLevel = ImpactPatch.WingLevel(avatar);
            // A tumble being held by any grabber cannot be redirected. Without wings the redirect
            // limit is zero, so the check below stops it anyway.
            if (wingLevel > 0)
            {
                Component grabbed = _physGrabObject.GetValue(tumble) as Component;
                if (grabbed != null && _grabbers.GetValue(grabbed) is IList grabbers && grabbers.Count > 0) return;
            }

            bool authoritative = _hasAuthority();
            // The authoritative path sets the velocity directly, which does not move a kinematic
            // body.
            if (authoritative && body.isKinematic) return;
            JumpState state = GetState(__instance);
            int redirectLimit = RedirectLimit(wingLevel);
            // For example, at wing level 2 with 2 redirects per level the fifth press is ignored.
            // A pending jump exit also blocks redirects.
            if (state.RedirectsUsed >= redirectLimit || state.ExitDeadline > Time.time) return;

            bool wallRunning = WallRun.IsRunning(tumble);
            Vector3 direction = AimDirection(avatar);
            // On the ground the aim is flattened to horizontal, so the redirect is not driven into
            // the floor.
            if (!wallRunning && IsGrounded(tumble, body)) direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude < 0.01f) direction = avatar.transform.forward;
            Vector3 velocity = body.linearVelocity;
            // A redirect never slows the player below sprint speed. At 3 m/s with a sprint speed
            // of 5, the target speed is 5.
            float speed = Mathf.Max(velocity.magnitude, (float)_sprintSpeed.GetValue(__instance));
            Vector3 target = direction.normalized * speed;
            // Only the authoritative side changes the rigidbody directly and clears stun and hurt
            // freeze first, so the new velocity is not overridden by them.
            if (authoritative)
            {
                if (wallRunning) WallRun.EndForRedirect(tumble);
                _resetMotion.Invoke(tumble, null);
                _stunTime.SetValue(tumble, 0f);
                if (_health.GetValue(avatar) is Component health && health != null)
                {
                    if (_hurtFreeze.GetValue(health) is bool frozen && frozen)
                    {
                        _hurtFreezeTimer.SetValue(health, 0f);
                        _hurtFreeze.SetValue(health, false);
                    }
                }
                body.linearVelocity = target;
                if (wallRunning)
                {
                    int launchLevel = ImpactPatch.LaunchLevel(tumble);
                    // The extra impulse is launchLevel × 3 × WallLaunchMultiplier along the aim.
                    // At level 2 with multiplier 1, that is 6.
                    if (launchLevel > 0) body.AddForce(direction.normalized * (launchLevel * 3f * Plugin.Effects.WallLaunchMultiplier.Value), ForceMode.Impulse);
                }
                WingFlight.Refill(avatar);
            }
            else
            {
                // Without authority the change is sent through TumbleForce as a momentum
                // difference. With mass 2, velocity (3,0,0) and target (0,0,6), it passes
                // (-6,0,12).
                _tumbleForce.Invoke(tumble, new object[] { (target - velocity) * body.mass });
            }
            state.RedirectsUsed++;
            // Marking the frame keeps the tumble from being ended and makes the postfix skip its
            // jump handling for this frame.
            KeepTumblingThisFrame(tumble);
            if (_logHits()) _log.LogInfo($"Tumble redirect{(wallRunning ? " from wall run" : "")}: {speed:0.00} m/s, {redirectLimit - state.RedirectsUsed} redirects remaining.");
        }

        /// <summary>
        /// Refuses while a jump exit is pending, during the post-jump interval outside a re-tumble
        /// window, while tumble override or stun is active, or while held. Otherwise it needs
        /// ground contact or a spare extra jump.
        /// </summary>
        private static bool CanReserveJump(Component controller, Component tumble, Rigidbody body)
        {
            JumpState state = GetState(controller);
            if (state.ExitDeadline > Time.time || (state.RetumbleDeadline <= 0f && Time.time < state.ReadyAt)
                || (float)_overrideTime.GetValue(tumble) > 0f || (float)_stunTime.GetValue(tumble) > 0f
                || (_override.GetValue(tumble) is bool overridden && overridden)) return false;
            Component grabbed = _physGrabObject.GetValue(tumble) as Component;
            if (grabbed != null && _grabbers.GetValue(grabbed) is IList holders && holders.Count > 0) return false;
            return IsGrounded(tumble, body) || state.Remaining > 0;
        }

        private static void KeepTumblingThisFrame(Component tumble)
        {
            _redirectedTumble = tumble;
            _redirectFrame = Time.frameCount;
        }

        /// <summary>
        /// Gives back up to count spent redirects. For example, with limit 4 and 3 used, refunding
        /// 2 leaves 1 used and reports 3 remaining. It returns false when wings give no redirects,
        /// count is not positive, or nothing has been spent.
        /// </summary>
        internal static bool TryRefundRedirect(Component controller, Component avatar, int count, out int remaining)
        {
            remaining = 0;
            int limit = RedirectLimit(ImpactPatch.WingLevel(avatar));
            if (limit <= 0 || count <= 0) return false;
            JumpState state = GetState(controller);
            if (state.RedirectsUsed <= 0) return false;
            state.RedirectsUsed = Math.Max(0, state.RedirectsUsed - count);
            remaining = Math.Max(0, limit - state.RedirectsUsed);
            return true;
        }

        /// <summary>
        /// Harmony prefix: returning false skips TumbleRequest. Only (false, true) requests are
        /// blocked, and only for the tumble marked by a redirect or jump reservation in the current
        /// frame.
        /// </summary>
        private static bool KeepRedirectTumbling(Component __instance, bool __0, bool __1)
        {
            return __0 || !__1
                || (Time.frameCount != _redirectFrame || __instance != _redirectedTumble)
                && (Time.frameCount != _reservedJumpFrame || __instance != _reservedJump);
        }

        /// <summary>
        /// Computed in long and capped at int.MaxValue, so large levels cannot overflow. Negative
        /// levels count as zero, so level 3 with 2 per level gives 6.
        /// </summary>
        private static int RedirectLimit(int level) => (int)Math.Min(int.MaxValue, (long)Math.Max(0, level) * Plugin.Effects.RedirectsPerLevel.Value);

        /// <summary>
        /// Runs after the game's controller update. It drops the state whenever the avatar, tumble
        /// or body is gone or the avatar is dead or disabled.
        /// </summary>
        private static void AfterControllerUpdate(Component __instance)
        {
            // The == null checks also catch Unity objects that are destroyed but still referenced.
            if (!(_avatar.GetValue(__instance) is Component avatar) || avatar == null) { States.Remove(__instance); return; }
            if (!(_avatarTumble.GetValue(avatar) is Component tumble) || tumble == null ||
                _dead.GetValue(avatar) is bool dead && dead || _disabled.GetValue(avatar) is bool disabled && disabled ||
                !(_body.GetValue(tumble) is Rigidbody body) || body == null)
            {
                States.Remove(__instance);
                return;
            }
            float now = Time.time;
            // A redirect frame is left entirely to the redirect, with no re-tumble or jump
            // handling.
            if (_redirectFrame == Time.frameCount && tumble == _redirectedTumble) return;
            if (!(_isTumbling.GetValue(tumble) is bool active) || !active)
            {
                // When not tumbling, only an existing state advances, which is how a pending jump
                // is released.
                if (States.TryGetValue(__instance, out JumpState standing)) UpdateStanding(__instance, avatar, standing, now);
                return;
            }
            if (!Plugin.Effects.WingsEnabled.Value) { States.Remove(__instance); return; }
            if (!States.TryGetValue(__instance, out JumpState state))
            {
                // A state is created here only with wings. Without them, untracked tumbling is
                // left to the game.
                if (ImpactPatch.WingLevel(avatar) <= 0) return;
                state = GetState(__instance);
            }
            // The first tumbling frame after a released jump consumes the re-tumble window,
            // whether or not it is still open.
            if (state.RetumbleDeadline > 0f)
            {
                if (now <= state.RetumbleDeadline)
                {
                    Vector3 velocity = GetAirTumbleVelocity(__instance, avatar, state.StandingVelocity);
                    bool ownsRigidbody = _hasAuthority();
                    // As with redirects, authority sets the velocity directly, and other clients
                    // pass it through TumbleForce scaled by mass.
                    if (ownsRigidbody && !body.isKinematic) body.linearVelocity = velocity;
                    else if (!ownsRigidbody) _tumbleForce.Invoke(tumble, new object[] { velocity * body.mass });
                    // Pushes the tracked extra-jump count back into the game so the tumble does
                    // not change it.
                    _extraRemaining.SetValue(__instance, state.Remaining);
                    float gravityLeft = state.GravityDeadline - now;
                    if (ownsRigidbody && gravityLeft > 0f
                        && _physGrabObject.GetValue(tumble) is Component grabbed && grabbed != null)
                    {
                        // Using the larger value never shortens zero gravity that the grabbed
                        // object already has.
                        float timer = Mathf.Max(gravityLeft, (float)_tumbleZeroGravityTimer.GetValue(grabbed));
                        _zeroGravity.Invoke(grabbed, new object[] { timer });
                        if (timer > 0f) body.useGravity = false;
                    }
                    // Clears the post-jump interval, so the re-tumbled player can reserve another
                    // jump at once.
                    state.ReadyAt = now;
                    if (ownsRigidbody) WingFlight.Refill(avatar);
                    if (_logHits()) _log.LogInfo($"Zero-gravity re-tumble: horizontal speed {Vector3.ProjectOnPlane(velocity, Vector3.up).magnitude:0.00} m/s.");
                }
                state.RetumbleDeadline = 0f;
            }
            // While a jump exit is pending, nothing else runs.
            if (state.ExitDeadline > now) return;
            state.ExitDeadline = 0f;
            // Ground is ignored until ReadyAt, so the body still near the floor right after a jump
            // does not refill extra jumps.
            bool grounded = now >= state.ReadyAt && IsGrounded(tumble, body);
            if (grounded) state.Remaining = (int)_extraCapacity.GetValue(__instance);
            if (Time.frameCount != _reservedJumpFrame || tumble != _reservedJump) return;
            // The reservation is cleared before the request below, or the KeepRedirectTumbling
            // prefix would skip our own (false, true) call this frame.
            _reservedJump = null;
            // Off the ground the jump spends an extra jump and uses ExtraJumpStrength.
            bool extra = !grounded;
            if (extra && state.Remaining <= 0) return;
            if (ImpactPatch.WingLevel(avatar) <= 0) return;
            float force = (float)_jumpForce.GetValue(__instance) * (extra ? Plugin.Effects.ExtraJumpStrength.Value : 1f);
            Vector3 jumpVelocity = body.linearVelocity;
            // Downward speed is dropped before the jump is added. For example, with vy = -4,
            // JumpForce 20 and mass 4, the new vy is 0 + 5 = 5. As an air jump with strength 0.8,
            // it is 4.
            jumpVelocity.y = Mathf.Max(0f, jumpVelocity.y) + force / body.mass;
            state.JumpVelocity = jumpVelocity;
            state.Extra = extra;
            // The tumble has one second to end. Until then UpdateStanding can release the jump,
            // and redirects and new reservations wait.
            state.ExitDeadline = now + 1f;
            _requestTumble.Invoke(tumble, new object[] { false, true });
            // If the request ended the tumble at once, the jump is released now. Otherwise a later
            // non-tumbling frame releases it through the postfix.
            if (!(_isTumbling.GetValue(tumble) is bool tumbling && tumbling)) UpdateStanding(__instance, avatar, state, now);
        }

        /// <summary>
        /// Adds speed along the horizontal aim until it reaches sprint speed ×
        /// AirTumbleSprintMultiplier, keeping any vertical and sideways motion. For example, with a
        /// target of 7.5 and 3 along the aim it adds 4.5, and with 9 along the aim it adds nothing.
        /// </summary>
        private static Vector3 GetAirTumbleVelocity(Component controller, Component avatar, Vector3 velocity)
        {
            Vector3 direction = Vector3.ProjectOnPlane(AimDirection(avatar), Vector3.up);
            if (direction.sqrMagnitude < 0.01f) direction = Vector3.ProjectOnPlane(avatar.transform.forward, Vector3.up);
            direction.Normalize();
            float sprint = (float)_sprintSpeed.GetValue(controller) * Plugin.Effects.AirTumbleSprintMultiplier.Value;
            float currentHorizontal = Vector3.Dot(velocity, direction);
            return velocity + direction * Mathf.Max(0f, sprint - currentHorizontal);
        }

        /// <summary>
        /// Prefers the camera's override transform and falls back to the avatar's facing.
        /// </summary>
        internal static Vector3 AimDirection(Component avatar)
        {
            if (_camera.GetValue(avatar) is Component camera && camera != null && _aimTransform.Invoke(camera, null) is Transform aim && aim != null) return aim.forward;
            return avatar.transform.forward;
        }

        /// <summary>
        /// A new state starts with the game's current extra-jump count and no redirects used.
        /// </summary>
        private static JumpState GetState(Component controller) => States.GetValue(controller, key => new JumpState { Remaining = (int)_extraRemaining.GetValue(key) });

        /// <summary>
        /// Advances a controller whose avatar is standing: it releases a pending jump, tracks the
        /// re-tumble window, or drops the state when neither applies.
        /// </summary>
        private static void UpdateStanding(Component controller, Component avatar, JumpState state, float now)
        {
            if (!(_standingBody.GetValue(controller) is Rigidbody body) || body == null)
            {
                States.Remove(controller);
                return;
            }
            // A pending exit means a reserved jump is now being released onto the standing body.
            if (state.ExitDeadline > now)
            {
                body.isKinematic = false;
                body.linearVelocity = state.JumpVelocity;
                state.StandingVelocity = state.JumpVelocity;
                state.ExitDeadline = 0f;
                float duration = Plugin.Effects.ZeroGravitySeconds.Value;
                state.GravityDeadline = now + duration;
                // The re-tumble window lasts at least 1.25 s, even when zero gravity is shorter or
                // off.
                state.RetumbleDeadline = now + Mathf.Max(1.25f, duration);
                state.ReadyAt = now + JumpInterval;
                // Only air jumps consume an extra jump. Ground jumps leave the count as is.
                if (state.Extra) state.Remaining--;
                _extraRemaining.SetValue(controller, state.Remaining);
                _firstJump.SetValue(controller, false);
                // Clearing the tumble input cooldown lets the player re-tumble within the window
                // right away.
                _tumbleInputCooldown.SetValue(controller, 0f);
                if (duration > 0f)
                {
                    // Using the larger value never shortens an anti-gravity timer that is already
                    // running.
                    float gravityTimer = Mathf.Max(duration, (float)_antiGravityTimer.GetValue(controller));
                    _antiGravity.Invoke(controller, new object[] { gravityTimer });
                }
                _jumpSound.Invoke(avatar, new object[] { state.Extra });
                if (_logHits()) _log.LogInfo($"Tumble jump released: {(state.Extra ? "air" : "ground")}, {state.Remaining} extra jumps remaining, {duration:0.0} s zero gravity.");
                return;
            }
            if (state.RetumbleDeadline > now)
            {
                // Recorded every frame, so a re-tumble starts from the latest standing velocity.
                state.StandingVelocity = body.linearVelocity;
                // Taking the minimum keeps extra jumps that the game spent while standing.
                state.Remaining = Math.Min(state.Remaining, (int)_extraRemaining.GetValue(controller));
                // During the post-jump interval, the game's counters are held at the tracked
                // values.
                if (now < state.ReadyAt)
                {
                    _extraRemaining.SetValue(controller, state.Remaining);
                    _firstJump.SetValue(controller, false);
                }
                return;
            }
            // With no pending exit and no open window, the state is dropped, so the next tumble
            // starts fresh with zero redirects used.
            States.Remove(controller);
        }

        /// <summary>
        /// Rising faster than 0.6 m/s never counts as grounded.
        /// </summary>
        internal static bool IsGrounded(Component tumble, Rigidbody body)
        {
            if (body.linearVelocity.y > 0.6f || !(_colliders.GetValue(tumble) is Collider[] colliders)) return false;
            foreach (Collider collider in colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                Bounds bounds = collider.bounds;
                // Casts down from each solid collider's center just past its bottom (half-height +
                // 0.08). A hit counts as ground when its surface faces up with normal.y ≥ 0.55,
                // about 57° of slope at most, and it is not the player's own body or collider.
                foreach (RaycastHit hit in Physics.RaycastAll(bounds.center, Vector3.down, bounds.extents.y + 0.08f, _groundMask, QueryTriggerInteraction.Ignore))
                    if (hit.normal.y >= 0.55f && hit.rigidbody != body && hit.collider != collider) return true;
            }
            return false;
        }
    }
}
