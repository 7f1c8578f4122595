/*
 * Three boss-arena attack components, each run by its own Update timer. Once the player is in
 * range and the component's busy flag is clear, the timer starts a coroutine. The minion bite
 * chooses between a short melee bite and a ranged web line, based on distance, air-hit rules and
 * its wave stage. The pulse and venom casts mark a ground point under the player with a
 * line-renderer ring, wait out a cast, then damage the player only if they are still inside the
 * ring. Configure must be called with owner and target before anything happens, because Update
 * returns while either is null. Visual objects are built per attack and removed when it ends, and
 * lazily built materials are destroyed with their component.
 */
using System.Collections;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.BossMaps.R64
{
    /// <summary>
    /// Small stalker bite and impact-web behavior.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaSpiderMinionBiteR64 : MonoBehaviour
    {
        Combatant spider;
        Combatant player;
        BradazaCharacterAnimationsR27 characterAnimations;
        Material webMaterial;
        GameObject webVisual;
        float nextBite;
        /// <summary>
        /// True while a bite or web coroutine runs; Update starts nothing new until it is cleared.
        /// </summary>
        bool biting;
        int waveStyle;

        /// <summary>
        /// Stage is clamped to 0–2 and raises damage and adds effects in both attacks. The first
        /// attack waits a random 0.7–1.8 s, so minions configured together do not strike on the
        /// same frame.
        /// </summary>
        public void Configure(Combatant owner, Combatant target, int stage = 0)
        {
            spider = owner;
            player = target;
            waveStyle = Mathf.Clamp(stage, 0, 2);
            characterAnimations = GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            nextBite = Time.time + Random.Range(.7f, 1.8f);
        }

        void Update()
        {
            if (biting || spider == null || player == null || !spider.IsAlive || !player.IsAlive ||
                Time.time < nextBite)
                return;
            // From wave 2 on, the stalkers switch from contact attacks to
            // ranged web shots while the player keeps out of bite range.
            if (!BradazaAirRulesR37.CanHit(spider, player, false) ||
                (waveStyle >= 1 && CloseEnough(12f, 20f) && !CloseEnough(4.5f, 4f)))
            {
                // Outside 14 units horizontally or 24 vertically no web is fired and the cooldown
                // is left as it is, so the check repeats next frame. Example: a stage 1 player 10
                // units away is inside 12 but outside 4.5, so this branch runs. A stage 0 player
                // who can be hit always falls through to the bite check.
                if (!CloseEnough(14f, 24f))
                    return;
                // The cooldown is set before the coroutine starts; a web costs 5.5–6.8 s, a bite
                // 2.7–3.35 s.
                nextBite = Time.time + Random.Range(5.5f, 6.8f);
                StartCoroutine(WebShot());
                return;
            }
            // A bite needs the player within 2.75 horizontally and under 4 vertically; otherwise
            // the check simply repeats next frame.
            if (!CloseEnough(2.75f, 4f))
                return;
            nextBite = Time.time + Random.Range(2.7f, 3.35f);
            StartCoroutine(Bite());
        }

        IEnumerator Bite()
        {
            biting = true;
            characterAnimations?.Play("MUSHELOB_ATKA_cef0fe53", 1f, true);
            // The hit lands 0.48 s into the animation and is checked again then with a looser 3.2
            // range, so stepping away during the wind-up avoids it.
            yield return new WaitForSeconds(.48f);
            if (spider != null && player != null && spider.IsAlive && player.IsAlive &&
                CloseEnough(3.2f, 4f) && BradazaAirRulesR37.CanHit(spider, player, false) &&
                Combatant.AreEnemiesR29(spider, player))
            {
                // Example: stage 1 against a 1000-health player gives 25 + 9 + 10 = 44 damage;
                // only stage 2 also applies the slow.
                float damage = 25f + waveStyle * 9f + player.MaxHealth * .01f;
                player.ApplyDamage(new DamageInfo(gameObject, damage, player.AimPoint,
                    BradazaDamageKind.Spell));
                if (waveStyle == 2 && player.IsAlive)
                    player.ApplySlow(.25f, 2.5f);
            }
            // Cleared whether or not the bite connected, reopening Update for the next attack.
            biting = false;
        }

        IEnumerator WebShot()
        {
            biting = true;
            characterAnimations?.Play("MUSHELOB_SPCA_656ed1d9", 1f, true);
            yield return new WaitForSeconds(.6f);
            // If either side died during the wind-up, the shot is dropped before any visual is
            // built, and the busy flag is cleared first.
            if (spider == null || player == null || !spider.IsAlive || !player.IsAlive)
            {
                biting = false;
                yield break;
            }
            // One material is built on first use and reused for every later shot until OnDestroy.
            // Unlit URP is tried first, with the sprite shader as fallback.
            if (webMaterial == null)
                webMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit") ??
                    Shader.Find("Sprites/Default")) { color = new Color(.6f, .9f, .66f) };
            webVisual = new GameObject("R64_Kucuk_Orumcek_Ag_Atisi");
            // Placed under the spider's parent with its world position kept, not under the spider
            // itself; its points are world-space anyway.
            webVisual.transform.SetParent(transform.parent, true);
            var trail = webVisual.AddComponent<LineRenderer>();
            trail.useWorldSpace = true;
            trail.positionCount = 2;
            trail.startWidth = .12f;
            trail.endWidth = .055f;
            trail.sharedMaterial = webMaterial;
            // Both ends are captured once, so the line travels to where the player's aim point was
            // at launch.
            Vector3 origin = spider.AimPoint;
            Vector3 destination = player.AimPoint;
            for (float t = 0f; t < .32f; t += Time.deltaTime)
            {
                // If the spider dies mid-flight the loop stops, and the hit check below then
                // fails, so no damage is dealt.
                if (spider == null || !spider.IsAlive) break;
                // The tail lags the head by 18% of the path. At t = 0.16 the head is at 50% and
                // the tail at 32%; when the loop ends the head reaches the target and the tail
                // sits near 82%.
                trail.SetPosition(0, Vector3.Lerp(origin, destination,
                    Mathf.Max(0f, t / .32f - .18f)));
                trail.SetPosition(1, Vector3.Lerp(origin, destination, Mathf.Clamp01(t / .32f)));
                yield return null;
            }
            Destroy(webVisual);
            webVisual = null;
            // The hit counts only if the player's aim point is still within 2.4 units (5.76
            // squared) of the launch target and the player is still in web range, so moving during
            // the 0.32 s flight dodges it.
            if (spider != null && player != null && spider.IsAlive && player.IsAlive &&
                CloseEnough(14f, 24f) && Combatant.AreEnemiesR29(spider, player) &&
                (player.AimPoint - destination).sqrMagnitude <= 5.76f)
            {
                // Example: stage 2 against a 1000-health player gives 30 + 14 + 5 = 49. Stages 1
                // and 2 also apply a 0.65 root.
                float damage = 30f + waveStyle * 7f + player.MaxHealth * .005f;
                player.ApplyDamage(new DamageInfo(gameObject, damage, player.AimPoint,
                    BradazaDamageKind.Spell));
                if (waveStyle >= 1 && player.IsAlive)
                    player.ApplyRoot(.65f);
            }
            biting = false;
        }

        /// <summary>
        /// Compares horizontal XZ distance by squares, avoiding a square root, and vertical gap
        /// strictly below maxVertical. Both use transform positions, not aim points. It reads
        /// player.transform unchecked, so callers test for null first.
        /// </summary>
        bool CloseEnough(float distance, float maxVertical)
        {
            Vector3 delta = player.transform.position - transform.position;
            return new Vector2(delta.x, delta.z).sqrMagnitude <= distance * distance &&
                Mathf.Abs(delta.y) < maxVertical;
        }

        void OnDisable()
        {
            // Stopping coroutines mid-attack would leave biting true and a web line in the scene,
            // so both are reset here. The material is kept until OnDestroy.
            StopAllCoroutines();
            if (webVisual != null)
                Destroy(webVisual);
            webVisual = null;
            biting = false;
        }

        void OnDestroy()
        {
            if (webMaterial != null)
                Destroy(webMaterial);
        }
    }

    /// <summary>
    /// R66: the boss marks the player's ground position with a warning ring
    /// and, once the cast ends, deals heavy damage to a player inside it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaSpiderPulseR66 : MonoBehaviour
    {
        const float Range = 27f;
        /// <summary>
        /// The ring radius is 8.5 units.
        /// </summary>
        const float Radius = 4.25f * 2f;
        const float CastSeconds = 1.65f;
        const float Damage = 195f;
        Combatant boss, player;
        BradazaCharacterAnimationsR27 characterAnimations;
        Material webMaterial;
        GameObject marker;
        float nextCast;
        bool casting;

        public void Configure(Combatant owner, Combatant target)
        {
            boss = owner;
            player = target;
            characterAnimations = GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            nextCast = Time.time + 3f;
        }

        /// <summary>
        /// Re-enabling restarts the 3 s wait before the first cast.
        /// </summary>
        void OnEnable() { nextCast = Time.time + 3f; }

        void Update()
        {
            if (casting || boss == null || player == null || !boss.IsAlive || !player.IsAlive ||
                Time.time < nextCast) return;
            Vector3 delta = player.transform.position - transform.position;
            if (new Vector2(delta.x, delta.z).sqrMagnitude > Range * Range ||
                Mathf.Abs(delta.y) > 20f) return;
            // The 14 s cooldown counts from cast start, and the 1.65 s cast plus the 0.28 s flash
            // fit well inside it.
            nextCast = Time.time + 14f;
            StartCoroutine(Pulse());
        }

        IEnumerator Pulse()
        {
            casting = true;
            // The target point is fixed at cast start, so the player escapes by leaving the
            // 8.5-unit ring before the cast ends.
            Vector3 point = Ground(player.transform.position);
            if (webMaterial == null)
                webMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit") ??
                    Shader.Find("Sprites/Default")) { color = new Color(.95f, .3f, .21f) };
            marker = new GameObject("R66_Boss_Ag_Patlamasi_Uyarisi");
            marker.transform.SetParent(transform.parent, true);
            var warning = marker.AddComponent<LineRenderer>();
            warning.useWorldSpace = true;
            warning.loop = true;
            // 48 points on a closed loop, one every 7.5 degrees, lifted 0.16 above the ground
            // point.
            warning.positionCount = 48;
            warning.widthMultiplier = .18f;
            warning.sharedMaterial = webMaterial;
            warning.shadowCastingMode = ShadowCastingMode.Off;
            for (int i = 0; i < warning.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / warning.positionCount;
                warning.SetPosition(i, point + new Vector3(Mathf.Cos(angle) * Radius, .16f,
                    Mathf.Sin(angle) * Radius));
            }
            characterAnimations?.Play("MUSHELOB_SPCA_656ed1d9", CastSeconds, true);
            yield return new WaitForSeconds(CastSeconds);
            // If the boss died during the cast, there is no damage and no flash, and the marker is
            // simply removed.
            if (boss != null && boss.IsAlive)
            {
                // Thickening the ring marks the impact moment; it stays for 0.28 s before removal.
                warning.widthMultiplier = .55f;
                if (player != null && player.IsAlive && Combatant.AreEnemiesR29(boss, player))
                {
                    Vector3 delta = player.transform.position - point;
                    // Horizontal test against the stored point, vertical within 18 inclusive; the
                    // damage is a flat 195 whatever the player's health.
                    if (new Vector2(delta.x, delta.z).sqrMagnitude <= Radius * Radius &&
                        Mathf.Abs(delta.y) <= 18f)
                        player.ApplyDamage(new DamageInfo(gameObject, Damage, player.AimPoint,
                            BradazaDamageKind.Spell));
                }
                yield return new WaitForSeconds(.28f);
            }
            if (marker != null)
                Destroy(marker);
            marker = null;
            casting = false;
        }

        static Vector3 Ground(Vector3 location)
        {
            // The ray starts 25 above and runs 80 down, so ground up to 55 below is reachable.
            // Mask ~4 leaves out layer 2, and triggers are ignored. RaycastAll returns hits in no
            // fixed order, so the first hit with that collider name wins. Without one, the point
            // falls back to 1 unit below the input.
            Vector3 origin = location + Vector3.up * 25f;
            foreach (var hit in Physics.RaycastAll(origin, Vector3.down, 80f, ~4, QueryTriggerInteraction.Ignore))
                if (hit.collider != null &&
                    hit.collider.name == "Yukseklikli_zemin_MeshCollider")
                    return hit.point;
            return new Vector3(location.x, location.y - 1f, location.z);
        }

        void OnDisable()
        {
            StopAllCoroutines();
            if (marker != null) Destroy(marker);
            marker = null;
            casting = false;
        }

        void OnDestroy()
        {
            if (webMaterial != null) Destroy(webMaterial);
        }
    }

    /// <summary>
    /// R64: the boss spits venom at the player's position after a warning
    /// ring; while enraged the ring is wider, the hit harder and the
    /// cooldown shorter.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaSpiderVenomR64 : MonoBehaviour
    {
        const float Range = 34f;
        const float Radius = 3.4f;
        const float Damage = 165f;
        Combatant boss, player;
        BradazaCharacterAnimationsR27 characterAnimations;
        Material silk, venom;
        float nextCast;
        bool casting, enraged;

        public void Configure(Combatant bossActor, Combatant target)
        {
            boss = bossActor;
            player = target;
            characterAnimations = GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            nextCast = Time.time + 3f;
        }

        /// <summary>
        /// Turning rage on can only pull the next cast earlier, to at most 2.5 s away. Turning it
        /// off leaves the timer alone; the 8 s cooldown applies from the next cast.
        /// </summary>
        public void SetEnraged(bool active)
        {
            enraged = active;
            if (active) nextCast = Mathf.Min(nextCast, Time.time + 2.5f);
        }

        void Update()
        {
            if (casting || boss == null || player == null || !boss.IsAlive || !player.IsAlive ||
                Time.time < nextCast) return;
            Vector3 delta = player.transform.position - transform.position;
            if (new Vector2(delta.x, delta.z).sqrMagnitude > Range * Range ||
                Mathf.Abs(delta.y) > 20f) return;
            nextCast = Time.time + (enraged ? 5.5f : 8f);
            StartCoroutine(Spit(player.transform.position));
        }

        /// <summary>
        /// Ring size and damage are fixed when the cast starts, so a rage change mid-cast does not
        /// alter this spit. Enraged values are radius 4.4 and damage 210.
        /// </summary>
        IEnumerator Spit(Vector3 chosenPoint)
        {
            casting = true;
            Vector3 mark = Ground(chosenPoint);
            float radius = enraged ? Radius + 1f : Radius;
            float damage = enraged ? Damage + 45f : Damage;
            if (silk == null)
                silk = CreateMaterial(new Color(.14f, .82f, .40f), true);
            if (venom == null)
                venom = CreateMaterial(new Color(.30f, .90f, .27f), true);
            var warning =
                new GameObject("R64_Zehir_Uyari");
            warning.transform.SetParent(transform.parent, true);
            var ring = warning.AddComponent<LineRenderer>();
            ring.useWorldSpace = true;
            ring.loop = true;
            ring.widthMultiplier = .11f;
            ring.positionCount = 40;
            ring.sharedMaterial = silk;
            ring.startColor = ring.endColor = new Color(.25f, 1f, .50f);
            for (int i = 0; i < ring.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / ring.positionCount;
                ring.SetPosition(i, mark + new Vector3(Mathf.Cos(angle) * radius, .12f,
                    Mathf.Sin(angle) * radius));
            }
            characterAnimations?.Play("MUSHELOB_SPCA_656ed1d9", 1.25f, true);
            yield return new WaitForSeconds(1.25f);
            // Boss death during the 1.25 s warning cancels the spit and removes the ring.
            if (boss == null || !boss.IsAlive)
            {
                Destroy(warning);
                casting = false;
                yield break;
            }
            var bolt =
                new GameObject("R64_Zehir_Tukurdu");
            bolt.transform.SetParent(transform.parent, true);
            var trail = bolt.AddComponent<LineRenderer>();
            trail.useWorldSpace = true;
            trail.positionCount = 2;
            trail.startWidth = .38f;
            trail.endWidth = .12f;
            trail.sharedMaterial = venom;
            trail.startColor = new Color(.55f, 1f, .43f);
            trail.endColor = new Color(.18f, .60f, .21f);
            Vector3 from = boss.AimPoint + Vector3.up * .2f;
            Vector3 to = mark + Vector3.up * 1.2f;
            float duration = .45f;
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                if (boss == null || !boss.IsAlive) break;
                float ratio = Mathf.Clamp01(t / duration);
                // The head follows a sine arc peaking 2.2 above the straight line at mid-flight.
                // The tail sits 77% of the way from mouth to head, so only the last 23% of that
                // span is drawn.
                Vector3 head = Vector3.Lerp(from, to, ratio) +
                    Vector3.up * Mathf.Sin(ratio * Mathf.PI) * 2.2f;
                trail.SetPosition(0, Vector3.Lerp(from, head, .77f));
                trail.SetPosition(1, head);
                yield return null;
            }
            Destroy(bolt);
            // Damage is tested against the ring centre, not the bolt, once the flight ends; the
            // vertical test is strict, below 18.
            if (boss != null && boss.IsAlive && player != null && player.IsAlive)
            {
                Vector3 delta = player.transform.position - mark;
                if (new Vector2(delta.x, delta.z).sqrMagnitude <= radius * radius &&
                    Mathf.Abs(delta.y) < 18f && Combatant.AreEnemiesR29(boss, player))
                    player.ApplyDamage(new DamageInfo(gameObject, damage, player.AimPoint,
                        BradazaDamageKind.Spell));
            }
            Destroy(warning);
            casting = false;
        }

        static Vector3 Ground(Vector3 point)
        {
            foreach (var hit in Physics.RaycastAll(point + Vector3.up * 25f, Vector3.down,
                         80f, ~4, QueryTriggerInteraction.Ignore))
                if (hit.collider != null &&
                    hit.collider.name == "Yukseklikli_zemin_MeshCollider")
                    return hit.point;
            return new Vector3(point.x, point.y - 1f, point.z);
        }

        /// <summary>
        /// Emission is switched on only when the shader has an emission colour, and it is set 1.8
        /// times the base colour.
        /// </summary>
        static Material CreateMaterial(Color color, bool emissive)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ??
                Shader.Find("Sprites/Default");
            var result = new Material(shader) { color = color };
            if (emissive && result.HasProperty("_EmissionColor"))
            {
                result.EnableKeyword("_EMISSION");
                result.SetColor("_EmissionColor", color * 1.8f);
            }
            return result;
        }

        void OnDestroy()
        {
            if (silk != null) Destroy(silk);
            if (venom != null) Destroy(venom);
        }
    }
}
