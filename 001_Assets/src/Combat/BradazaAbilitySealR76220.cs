/*
 * Puts a timed ability seal on a hero Combatant. While the seal is Active, FeedbackIfBlocked
 * reports that the hero's active abilities are locked. Callers check CanApply, and then Apply
 * restarts the target's active cooldowns, adds or reuses this component, starts it through Begin
 * and shows cast effects. Begin registers an entry in the status list and spawns the ring effect.
 * Expiry found in Update, death or respawn calls Clear, which removes both and destroys the
 * component, so a later Apply adds a fresh one.
 */
using UnityEngine;
using Bradaza.Core;
using Bradaza.Player;
using Bradaza.Combat.R40;

namespace Bradaza.Combat
{
    [DisallowMultipleComponent]
    public sealed class BradazaAbilitySealR76220 : MonoBehaviour
    {
        public const string StatusKey = "gorvakh:ability-seal";
        private Combatant actor;
        private Combatant source;
        private float endsAt;
        private BradazaAbilitySealFxR76220 fx;

        /// <summary>
        /// Active needs a living actor, a recorded caster and time left. Clear nulls source, so a
        /// cleared seal reads inactive even before Destroy takes effect.
        /// </summary>
        public bool Active => actor != null && source != null && actor.IsAlive && Time.time < endsAt;
        public float Remaining => Active ? Mathf.Max(0f, endsAt - Time.time) : 0f;

        public static bool IsActive(Combatant target)
        {
            var seal = target != null ? target.GetComponent<BradazaAbilitySealR76220>() : null;
            return seal != null && seal.Active;
        }

        public static float RemainingOn(Combatant target)
        {
            var seal = target != null ? target.GetComponent<BradazaAbilitySealR76220>() : null;
            return seal != null ? seal.Remaining : 0f;
        }

        /// <summary>
        /// A target counts as a hero if it has a roster with a current hero, an active
        /// hero-abilities component, or an AbilityController marked as commander, checked in that
        /// order.
        /// </summary>
        public static bool IsHero(Combatant target)
        {
            if (target == null) return false;
            var roster = target.GetComponent<HeroRosterController>();
            if (roster != null && roster.CurrentHero != null) return true;
            var abilities = target.GetComponent<IBradazaHeroAbilitiesR31>();
            if (abilities != null && abilities.ActiveR31) return true;
            var configured = target.GetComponent<AbilityController>();
            return configured != null && configured.IsCommander;
        }

        /// <summary>
        /// The checks run from general targeting to the hero-only rule to the height rule. The
        /// first failure sets reason, and success leaves reason empty.
        /// </summary>
        public static bool CanApply(Combatant caster, Combatant target, float range, out string reason)
        {
            if (!BradazaTargetingR3115.CanHit(caster, target, Mathf.Max(0f, range), out reason))
                return false;
            if (!IsHero(target))
            {
                reason = "Yetenek Mührü yalnızca rakip kahramanları hedefler.";
                return false;
            }
            if (!BradazaAirRulesR37.CanHit(caster, target, true))
            {
                reason = "Bu yetenek hedefin yüksekliğine erişemiyor.";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        public static bool Apply(Combatant caster, Combatant target, float seconds, Sprite icon)
        {
            // Dead targets and non-positive durations are rejected before any cooldown is touched.
            if (caster == null || target == null || !target.IsAlive || seconds <= 0f) return false;
            // Cooldowns are restarted before Begin because their count goes into the status
            // description.
            int restarted = RestartActiveCooldownsR76231(target);
            var seal = target.GetComponent<BradazaAbilitySealR76220>();
            if (seal == null) seal = target.gameObject.AddComponent<BradazaAbilitySealR76220>();
            // Reapplying the seal to a sealed target reuses the component and replaces the caster
            // and end time, so durations do not add up.
            seal.Begin(caster, seconds, icon, restarted);
            BradazaAbilitySealCastFxR76220.Show(caster, target);
            return true;
        }

        /// <summary>
        /// The active hero-abilities component is preferred, with AbilityController as the
        /// fallback; the result is 0 when neither is present.
        /// </summary>
        private static int RestartActiveCooldownsR76231(Combatant target)
        {
            if (target == null) return 0;
            var abilities = target.GetComponent<IBradazaHeroAbilitiesR31>();
            if (abilities != null && abilities.ActiveR31)
                return abilities.RestartActiveCooldownsR76231();
            var configured = target.GetComponent<AbilityController>();
            return configured != null
                ? configured.RestartActiveCooldownsR76231()
                : 0;
        }

        /// <summary>
        /// While sealed, shows the remaining time with one decimal, so 3.24 s reads 3.2. It sends
        /// this to the target's PlayerCombatController if one exists and through GameSignals, then
        /// returns true. Otherwise it returns false and does nothing.
        /// </summary>
        public static bool FeedbackIfBlocked(Combatant target)
        {
            if (!IsActive(target)) return false;
            float remaining = RemainingOn(target);
            string message = "Yetenek Mührü: aktif yetenekler " + remaining.ToString("0.0") + " sn daha kilitli.";
            target.GetComponent<PlayerCombatController>()?.SetFeedbackR3115(message, 2.5f);
            GameSignals.RaiseMessage(message);
            return true;
        }

        private void Awake() { actor = GetComponent<Combatant>(); }
        private void OnEnable()
        {
            if (actor == null) actor = GetComponent<Combatant>();
            // These subscriptions are removed again in OnDisable, so a disabled or destroyed seal
            // stops reacting to death and respawn.
            if (actor != null) { actor.Died += OnDied; actor.Respawned += OnRespawned; }
        }

        private void Begin(Combatant caster, float seconds, Sprite icon, int restarted)
        {
            source = caster;
            // The duration has a floor of 0.05 s, and the same end time drives the effect and the
            // status entry.
            endsAt = Time.time + Mathf.Max(0.05f, seconds);
            if (fx == null) fx = BradazaAbilitySealFxR76220.Create(actor);
            fx?.SetEnd(endsAt);
            var info = new BradazaStatusSourceR40.Info
            {
                icon = icon,
                title = "Yetenek Mührü",
                command = "Gorvakh:5"
            };
            // The status entry shares the seal's end time and uses Active as its condition.
            BradazaStatusListR40.Ensure(actor).Put(StatusKey, "ability-seal", "Yetenek Mührü",
                restarted.ToString() + " aktif yetenek tam beklemeden yeniden başladı; mühür süresince kilitli",
                endsAt, () => Active, info);
        }

        /// <summary>
        /// Expiry is polled every frame, so the seal is removed in the first Update after endsAt.
        /// </summary>
        private void Update() { if (!Active) Clear(); }
        private void Clear()
        {
            endsAt = 0f; source = null;
            BradazaStatusListR40.Remove(actor, StatusKey);
            if (fx != null) Destroy(fx.gameObject);
            fx = null;
            // Clear can run from event handlers as well as Update; the Unity null check skips
            // Destroy on a component that is already destroyed.
            if (this != null) Destroy(this);
        }
        private void OnDied(Combatant _, DamageInfo __) { Clear(); }
        private void OnRespawned(Combatant _) { Clear(); }
        private void OnDisable()
        {
            if (actor != null) { actor.Died -= OnDied; actor.Respawned -= OnRespawned; }
            // Disabling also removes the status entry and effect, which covers both destruction by
            // Clear and any other deactivation.
            BradazaStatusListR40.Remove(actor, StatusKey);
            if (fx != null) Destroy(fx.gameObject);
            fx = null;
        }
    }

    // Child of the sealed target: two counter-rotating rings around its aim point.
    internal sealed class BradazaAbilitySealFxR76220 : MonoBehaviour
    {
        private Combatant target;
        private LineRenderer upper, lower;
        private float end;

        /// <summary>
        /// Builds the effect object under the target with two unit-radius rings. LateUpdate moves
        /// them to the aim point and destroys the object at the end or on death.
        /// </summary>
        public static BradazaAbilitySealFxR76220 Create(Combatant target)
        {
            if (target == null) return null;
            var go = new GameObject("YetenekMuhru_Fx_R76220");
            go.transform.SetParent(target.transform, false);
            var fx = go.AddComponent<BradazaAbilitySealFxR76220>();
            fx.target = target;
            fx.upper = Ring(go.transform, "UstMuhur", new Color(1f, 0.28f, 0.06f, 0.95f));
            fx.lower = Ring(go.transform, "AltMuhur", new Color(1f, 0.74f, 0.12f, 0.90f));
            return fx;
        }

        /// <summary>
        /// The field end starts at 0, so SetEnd must follow Create; otherwise the first LateUpdate
        /// destroys the effect.
        /// </summary>
        public void SetEnd(float value) { end = value; }

        private static LineRenderer Ring(Transform parent, string name, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            // Positions are local points on a unit circle, so the transform's scale sets the
            // ring's size.
            line.useWorldSpace = false; line.loop = true; line.positionCount = 40;
            line.widthMultiplier = 0.055f; line.numCornerVertices = 2;
            line.material = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default"));
            line.startColor = line.endColor = color;
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / line.positionCount;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }
            return line;
        }

        private void LateUpdate()
        {
            if (target == null || !target.IsAlive || Time.time >= end) { Destroy(gameObject); return; }
            transform.position = target.AimPoint;
            // p swings between 0.92 and 1.08, and the lower ring uses 2 - p, so one ring grows
            // while the other shrinks.
            float p = 1f + Mathf.Sin(Time.time * 8f) * 0.08f;
            upper.transform.localPosition = Vector3.up * 0.45f;
            lower.transform.localPosition = Vector3.down * 0.45f;
            upper.transform.localScale = Vector3.one * p;
            lower.transform.localScale = Vector3.one * (2f - p);
            upper.transform.Rotate(0f, 100f * Time.deltaTime, 0f, Space.Self);
            lower.transform.Rotate(0f, -130f * Time.deltaTime, 0f, Space.Self);
        }

        private void OnDestroy()
        {
            // Each ring got its own material from new Material, so both are destroyed along with
            // the effect.
            if (upper != null && upper.material != null) Destroy(upper.material);
            if (lower != null && lower.material != null) Destroy(lower.material);
        }
    }
}
