/*
 * Times and places wizard casts that follow an authored timeline from an FX binding. Ready accepts
 * a cast when no timeline is authored; otherwise the animation driver must be ready and each named
 * clip must exist with a matching Base Layer state. Launch picks the launch bone or the aim point,
 * Flight places a projectile on a straight or arced path, and FinishMissile ends it. Finish runs
 * after the cast starts: it loops the channel animation until impact plus channel time, plays the
 * recovery clip, then waits until Total. It cancels the effect as soon as the valid callback
 * fails.
 */
using System.Collections;
using UnityEngine;
using Bradaza.Combat;

namespace Bradaza.Characters.R27
{
    public static class BradazaWizardMotionR3111
    {
        public static float Total(BradazaFxBindingR316 binding, float clipSeconds)
        {
            // The cast lasts at least the clip length: a 1.5 s clip with 0.4 + 1.0 + 0.6 s of
            // timeline gives 2.0 s.
            return binding == null || !binding.authoredTimeline ? clipSeconds : Mathf.Max(clipSeconds, binding.impactSeconds + binding.channelSeconds + binding.recoverySeconds);
        }

        public static bool Ready(BradazaFxBindingR316 binding, BradazaCharacterAnimationsR27 driver)
        {
            if (binding == null || !binding.authoredTimeline) return true;
            if (driver == null || !driver.ReadyR314) return false;
            string[] ids = { binding.animationId, binding.loopAnimationId, binding.recoveryAnimationId };
            foreach (string id in ids)
                if (!string.IsNullOrEmpty(id) && (driver.FindClipR314(id) == null || !driver.Animator.HasState(0, Animator.StringToHash("Base Layer." + id))))
                    return false;
            return true;
        }

        public static Vector3 Launch(BradazaFxBindingR316 binding, Combatant actor)
        {
            Transform visual = actor.VisualRoot != null ? actor.VisualRoot.transform : actor.transform;
            Transform bone = binding != null && !string.IsNullOrEmpty(binding.launchBone) ? BradazaNativeFxR316.Bone(visual, binding.launchBone) : null;
            return bone != null ? bone.position : actor.AimPoint;
        }

        public static Vector3 Flight(BradazaFxBindingR316 binding, Vector3 start, Vector3 end, float fraction)
        {
            float t = Mathf.Clamp01(fraction);
            if (binding == null || binding.projectileArc <= 0f) return Vector3.Lerp(start, end, t);
            // These are cubic Bezier control points raised by the arc. When start and end are at
            // the same height, the midpoint at t = 0.5 sits 0.75 × arc above them.
            Vector3 liftedStart = Vector3.Lerp(start, end, .2f) + Vector3.up * binding.projectileArc;
            Vector3 liftedEnd = end + Vector3.up * binding.projectileArc;
            float u = 1 - t;
            return u * u * u * start + 3 * u * u * t * liftedStart + 3 * u * t * t * liftedEnd + t * t * t * end;
        }

        public static void FinishMissile(GameObject missile, Vector3 hit)
        {
            if (missile == null) return;
            missile.transform.position = hit;
            var fx = missile.GetComponent<BradazaNativeFxPlayerR316>();
            // An authored effect finishes itself; anything else is destroyed immediately.
            if (fx != null && fx.AuthoredR3111) fx.FinishProjectile(); else Object.Destroy(missile);
        }

        public static IEnumerator Finish(BradazaFxBindingR316 binding, BradazaCharacterAnimationsR27 driver, float started, float clipSeconds, System.Func<bool> valid, BradazaNativeFxPlayerR316 fx)
        {
            if (binding == null || !binding.authoredTimeline) yield break;
            float channelEnd = started + binding.impactSeconds + binding.channelSeconds;
            // Starting at 0 makes the first pass of the loop play the channel clip right away.
            float nextLoop = 0f;
            while (Time.time < channelEnd)
            {
                if (!valid()) { if (fx != null) fx.Cancel(); yield break; }
                if (!string.IsNullOrEmpty(binding.loopAnimationId) && Time.time >= nextLoop)
                {
                    AnimationClip clip = driver.FindClipR314(binding.loopAnimationId);
                    if (clip == null || !driver.TryPlayR314(clip.name, clip.length, true)) { if (fx != null) fx.Cancel(); yield break; }
                    // The clip is replayed after its own length, never sooner than 0.1 s.
                    nextLoop = Time.time + Mathf.Max(.1f, clip.length);
                }
                yield return null;
            }
            if (!string.IsNullOrEmpty(binding.recoveryAnimationId))
            {
                if (fx != null) fx.StopChannel();
                if (!valid() || !driver.TryPlayR314(binding.recoveryAnimationId, binding.recoverySeconds, true)) { if (fx != null) fx.Cancel(); yield break; }
            }
            // The final wait runs until the full Total duration measured from the cast start.
            float end = started + Total(binding, clipSeconds);
            while (Time.time < end) { if (!valid()) { if (fx != null) fx.Cancel(); yield break; } yield return null; }
        }
    }
}
