/*
 * Runs the timed and channelled abilities of one hero component: a ground trap, minion summoning
 * with a shared cap of 16, lifesteal from summon hits, and a full SHELOB kit of poison, web,
 * tunnel and spiderlings plus a passive trample. The SHELOB skills share one flow:
 * ShelobCastR76231 loads and validates a data source, then yields into one per-slot coroutine.
 * Each of those validates, plays a clip, sets the cooldown only once the clip starts, waits for an
 * impact moment and applies effects. Scale, tunnel visibility and controller state are saved into
 * fields and restored by the restore and cleanup methods, which can be called repeatedly.
 */
namespace Bradaza.Heroes.R31
{
    public sealed partial class BradazaHeroPlayerR31 : UnityEngine.MonoBehaviour, Bradaza.Core.IBradazaHeroAbilitiesR31, Bradaza.Core.IBradazaHeroPresentationR31, Bradaza.Combat.IBradazaAirAttackR37
    {
        private System.Collections.IEnumerator Trap(UnityEngine.Vector3 p, Bradaza.Combat.BradazaSourceAttackR76212 sourceAttack)
        {
            // The ring shows radius 1.2 for 15 seconds, matching the scan radius and the loop
            // deadline below; trapFx is a shared field, so a later trap overwrites the reference.
            trapFx = BradazaHeroFxR31.Ring(p, 1.2f, Card.accent, 15f);
            float end = UnityEngine.Time.time + 15f;
            while (UnityEngine.Time.time < end)
            {
                // Each poll keeps only the first combatant that Around reports, so one trap
                // catches at most one victim.
                Bradaza.Combat.Combatant victim = null;
                Around(p, 1.2f, false, a =>
                {
                    if (victim == null)
                        victim = a;
                });
                if (victim != null)
                {
                    // The trap fires once on its first victim: 0.8 magical damage with a beam, a
                    // 1.5 second root, then the loop ends.
                    Deal(victim, .8f, Bradaza.Combat.BradazaDamageKind.Magical, drawBeam: true, sourceAttack: sourceAttack);
                    BradazaHeroWorldR31.Root(victim, 1.5f);
                    break;
                }

                // The trap polls every 0.1 seconds rather than every frame, so a victim crossing
                // the ring inside one interval can be missed.
                yield return new UnityEngine.WaitForSeconds(.1f);
            }

            // This runs on both exits, trigger or 15 second timeout, and clears trapRoutine so
            // another trap can start.
            if (trapFx != null)
                UnityEngine.Object.Destroy(trapFx);

            trapRoutine = null;
        }

        private void Summon(int count, float life, float hp, float damage, float interval)
        {
            // Summoning replaces the previous wave, so at most one cast's minions are tracked in
            // summons.
            foreach (var s in summons)
            {
                if (s != null)
                    s.Retire();
            }

            summons.Clear();
            // The old wave is retired before this check, so a missing prefab still leaves the hero
            // with no summons.
            if (Card.summonPrefab == null)
            {
                Bradaza.Core.GameSignals.RaiseMessage("Çağrı modeli eksik. R31 doğrulamasını çalıştır.");
                return;
            }

            // BradazaHeroSummonR31.Count is read again before each spawn, so the loop stops once
            // the global count reaches 16 even when count asks for more.
            for (int i = 0; i < count && BradazaHeroSummonR31.Count < 16; i++)
            {
                // Spawns are spread evenly on a circle of radius 2, starting one step past angle
                // zero: for count 3 the angles are 120, 240 and 360 degrees. Each ray starts 2
                // units up and is cast down onto the ground, and a point with no ground hit is
                // skipped, not retried.
                float angle = (i + 1) * UnityEngine.Mathf.PI * 2f / count;
                if (BradazaHeroWorldR31.Ground(new UnityEngine.Ray(transform.position + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle)) * 2f + UnityEngine.Vector3.up * 2f, UnityEngine.Vector3.down), transform, out var hit))
                {
                    // Health and damage are fractions of the hero's own stats, so hp 0.5 on a 1000
                    // health hero gives a 500 health minion.
                    var s = BradazaHeroSummonR31.Create(this, Card.summonPrefab, hit.point, life, Actor.MaxHealth * hp, Actor.AttackDamage * damage, interval, Card.id == "K11");
                    summons.Add(s);
                }
            }
        }

        /// <summary>
        /// Called with the damage a summon actually dealt. For card K37 it heals the hero 10
        /// percent of that damage, capped at 1 percent of max health per one-second window.
        /// </summary>
        public void SummonHit(float actual)
        {
            if (ActiveR31 && Card.id == "K37" && Actor.IsAlive)
            {
                // A new window starts when the previous one ends and resets the amount healed in
                // it.
                if (UnityEngine.Time.time >= healWindow)
                {
                    healWindow = UnityEngine.Time.time + 1f;
                    healedInWindow = 0f;
                }

                // Example with MaxHealth 1000 (cap 10): a 60 damage hit heals min(6, 10) = 6, the
                // next heals min(6, 4) = 4, then 0 until the window ends. Max(0, ...) keeps the
                // heal from going negative.
                float g = UnityEngine.Mathf.Min(actual * 0.1f, UnityEngine.Mathf.Max(0f, Actor.MaxHealth * 0.01f - healedInWindow));
                healedInWindow += g;
                Actor.Heal(g);
            }
        }

        private bool ShelobR76231 => Card != null && Card.id == "SHELOB";
        /// <summary>
        /// Runs when a SHELOB hero is bound to its animation driver: it loads the data source,
        /// starts a fresh trample sample and scales the visual once.
        /// </summary>
        private void ShelobBindR76231()
        {
            if (!ShelobR76231 || animationDriver == null)
                return;
            shelobSourceR76231 = BradazaShelobSourceR76231.Load();
            if (shelobSourceR76231 == null)
                return;
            shelobTramplePositionR76231 = transform.position;
            shelobTrampleSampleAtR76231 = UnityEngine.Time.time;
            var visual = animationDriver.transform;
            // Binding the same visual again returns here, so the scale factor is never applied
            // twice.
            if (shelobScaledVisualR76231 == visual)
                return;
            // A different visual that was scaled before gets its original scale back before the
            // new one is scaled.
            ShelobRestoreScaleR76231();
            shelobScaledVisualR76231 = visual;
            shelobOriginalScaleR76231 = visual.localScale;
            // The scale factor is floored at 0.01 so a zero or negative value in the data source
            // cannot collapse the model.
            visual.localScale = UnityEngine.Vector3.Scale(shelobOriginalScaleR76231, UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.01f, shelobSourceR76231.visualScale));
        }
        /// <summary>
        /// Undoes everything the bind and tunnel steps changed; a sample time of 0 means the next
        /// trample tick runs at once.
        /// </summary>
        private void ShelobCleanupR76231()
        {
            ShelobRestoreTunnelR76231();
            ShelobRestoreScaleR76231();
            shelobSourceR76231 = null;
            shelobTrampleSeenR76231.Clear();
            shelobTramplePositionR76231 = transform.position;
            shelobTrampleSampleAtR76231 = 0f;
        }
        /// <summary>
        /// Passive trample. At most once per trampleScanInterval, it measures the hero's horizontal
        /// speed since the last sample. If that speed reaches trampleMinSpeed, it deals lethal true
        /// damage to eligible enemy units within trampleRadius.
        /// </summary>
        private void ShelobTickTrampleR76231()
        {
            // Trample is off while the tunnel effect is applied, including the underground phase.
            if (!ShelobR76231 || shelobSourceR76231 == null || Actor == null || !Actor.CanAct || shelobTunnelEffectAppliedR76231)
                return;
            if (UnityEngine.Time.time < shelobTrampleSampleAtR76231 + shelobSourceR76231.trampleScanInterval)
                return;
            var position = transform.position;
            var movement = position - shelobTramplePositionR76231;
            movement.y = 0f;
            // Elapsed time is floored at 1 ms so the speed division cannot divide by zero.
            float elapsed = UnityEngine.Mathf.Max(0.001f, UnityEngine.Time.time - shelobTrampleSampleAtR76231);
            // The sample is moved forward before the speed check, so a slow or idle tick still
            // resets the baseline. Example: 3 units in 0.5 s is 6 units per second.
            shelobTramplePositionR76231 = position;
            shelobTrampleSampleAtR76231 = UnityEngine.Time.time;
            if (!MovingR768 || movement.magnitude / elapsed < shelobSourceR76231.trampleMinSpeed)
                return;
            // Layer 2, Unity's Ignore Raycast layer, is excluded and trigger colliders are
            // included. Results go into a fixed buffer, so hits beyond its length are dropped.
            int count = UnityEngine.Physics.OverlapSphereNonAlloc(position, shelobSourceR76231.trampleRadius, shelobTrampleHitsR76231, ~(1 << 2), UnityEngine.QueryTriggerInteraction.Collide);
            // The seen set is per scan and keys units, not colliders, so a unit with several
            // colliders is struck at most once.
            shelobTrampleSeenR76231.Clear();
            var attack = SourceAttackR76212(Bradaza.Combat.BradazaSourceDamageKindR76212.SpecialAttack, "SHELOB:innate-trample");
            bool crushed = false;
            var impact = position;
            for (int i = 0; i < count; i++)
            {
                var collider = shelobTrampleHitsR76231[i];
                var unit = collider != null ? collider.GetComponentInParent<Bradaza.Moba.R76.BradazaMobaUnitR765>() : null;
                // Probes, dead units, structures, cores, giants and non-enemies are skipped. The
                // seen-set Add sits inside the condition, so skipped allies are also recorded,
                // which has no further effect.
                if (unit == null || unit.Probe || unit.Actor == null || !unit.Actor.IsAlive || unit.IsStructure || unit.IsCore || unit.IsGiant || !shelobTrampleSeenR76231.Add(UnityEngine.BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(unit)) || !Bradaza.Combat.Combatant.AreEnemiesR29(Actor, unit.Actor))
                    continue;
                float before = unit.Actor.CurrentHealth;
                var point = unit.Actor.AimPoint;
                // Damage is 100 times the larger of max and current health: a 500 max health unit
                // takes 50000 true damage, which is meant to exceed any health pool.
                unit.Actor.ApplyDamage(new Bradaza.Combat.DamageInfo(gameObject, UnityEngine.Mathf.Max(unit.Actor.MaxHealth, unit.Actor.CurrentHealth) * 100f, unit.Actor.AimPoint, Bradaza.Combat.BradazaDamageKind.True, attack));
                // A hit counts as a crush only if health actually fell. The crush cue plays once
                // per scan, at the last crushed unit's aim point.
                if (unit.Actor.CurrentHealth < before)
                {
                    crushed = true;
                    impact = point;
                }
            }
            if (crushed)
                ShelobCueR76231("crush", impact, 0.84f);
        }
        private void ShelobRestoreScaleR76231()
        {
            // Safe to call repeatedly: once the reference is cleared, later calls only reset the
            // stored scale to one.
            if (shelobScaledVisualR76231 != null)
                shelobScaledVisualR76231.localScale = shelobOriginalScaleR76231;
            shelobScaledVisualR76231 = null;
            shelobOriginalScaleR76231 = UnityEngine.Vector3.one;
        }
        private System.Collections.IEnumerator ShelobCastR76231(int slot, Bradaza.Combat.Combatant target, UnityEngine.Vector3 point, Bradaza.Combat.BradazaSourceAttackR76212 sourceAttack)
        {
            // The source is loaded lazily here in case bind did not load it. If it is missing or
            // Ready reports a defect, the cast shows that defect and does nothing.
            shelobSourceR76231 = shelobSourceR76231 != null ? shelobSourceR76231 : BradazaShelobSourceR76231.Load();
            string defectR76231 = null;
            if (shelobSourceR76231 == null || !shelobSourceR76231.Ready(out defectR76231))
            {
                GetComponent<Bradaza.Player.PlayerCombatController>()?.SetFeedbackR3115("Yakutgöz kaynağı hazır değil: " + (defectR76231 ?? "kaynak asseti eksik."), 4f);
                yield break;
            }
            // Yielding an IEnumerator inside a Unity coroutine runs it as a nested coroutine and
            // waits. Only slots 0, 1, 2 and 4 have a skill; any other slot ends with no effect.
            if (slot == 0)
                yield return ShelobPoisonR76231(target, sourceAttack);
            else if (slot == 1)
                yield return ShelobWebR76231(point, sourceAttack);
            else if (slot == 2)
                yield return ShelobTunnelR76231(point);
            else if (slot == 4)
                yield return ShelobSummonR76231();
        }
        /// <summary>
        /// Single-target poison: an initial chemical hit at the wind-up's impact moment, then a
        /// damage-over-time and mark only if that hit did damage.
        /// </summary>
        private System.Collections.IEnumerator ShelobPoisonR76231(Bradaza.Combat.Combatant target, Bradaza.Combat.BradazaSourceAttackR76212 sourceAttack)
        {
            string reason = null;
            if (target == null || !CanTargetSkillR3120(0, target, out reason))
            {
                GetComponent<Bradaza.Player.PlayerCombatController>()?.SetFeedbackR3115(Card.skills[0].title + ": " + (reason ?? "geçerli düşman hedefi gerekli."), 3f);
                yield break;
            }
            var skill = Card.skills[0];
            BreakStealth();
            casting = true;
            motor?.CancelDestination();
            GetComponent<Bradaza.Player.PlayerCombatController>()?.CancelAttackOrderR3115();
            Face(target.transform.position);
            // If the clip cannot play, the cast aborts before the cooldown is set, so a missing
            // clip does not cost the cooldown.
            if (!ShelobPlayR76231(ShelobPoisonClipR76231, skill.castTime, out float duration))
            {
                casting = false;
                ShelobMissingClipR76231(ShelobPoisonClipR76231);
                yield break;
            }
            ready[0] = UnityEngine.Time.time + skill.cooldown;
            abilities?.NotifyR31();
            Bradaza.Audio.R76228.BradazaAudioR76228.ProjectileLaunch(gameObject, "shelob_venom", Actor.AimPoint);
            // Impact lands at 45 percent of the clip, at least 0.1 s but never past the clip's
            // end. Duration 1.0 gives 0.45, 0.15 gives 0.1, and 0.05 gives 0.05.
            float impact = UnityEngine.Mathf.Min(duration, UnityEngine.Mathf.Max(0.1f, duration * 0.45f));
            float end = UnityEngine.Time.time + impact;
            // The wait ends early if the hero loses the ability to cast. The next check then
            // cancels the effect, but the cooldown is already spent.
            while (UnityEngine.Time.time < end && Actor.CanUseAbilitiesR29)
                yield return null;
            // The target is checked again because it may have died or gone out of reach during the
            // wind-up.
            if (!Actor.CanUseAbilitiesR29 || !CanTargetSkillR3120(0, target, out reason))
            {
                casting = false;
                yield break;
            }
            var presentation = Bradaza.Characters.R27.BradazaNativeFxR316.Begin("npc:K02_2", Actor, target, target.transform.position, 0f, shelobSourceR76231.poisonTicks, duration);
            if (presentation != null)
            {
                // Destroyed entries are pruned before adding, so ownedFx does not build up null
                // references across casts.
                ownedFx.RemoveAll(item => item == null);
                ownedFx.Add(presentation.gameObject);
                presentation.Release(true);
            }
            // The flag is true only while Deal runs, and the finally resets it even if Deal
            // throws. Without a presentation, Deal draws its own beam instead.
            sourcePresentationR316 = presentation != null;
            float actual;
            using (Bradaza.Combat.R40.BradazaStatusSourceR40.Use(skill.icon, skill.title))
            {
                try
                {
                    actual = Deal(target, shelobSourceR76231.poisonInitialFactor, Bradaza.Combat.BradazaDamageKind.Chemical, drawBeam: presentation == null, sourceAttack: sourceAttack);
                    if (actual > 0f && target != null && target.IsAlive)
                    {
                        // The tick count is floored at 1 so a zero value in the source still
                        // applies one tick.
                        int ticks = UnityEngine.Mathf.Max(1, shelobSourceR76231.poisonTicks);
                        Dot(target, "shelobPoison", shelobSourceR76231.poisonTickFactor, ticks, Bradaza.Combat.BradazaDamageKind.Chemical, sourceAttack);
                        BradazaShelobFxR76231.PoisonMark(target, ticks);
                    }
                }
                finally
                {
                    sourcePresentationR316 = false;
                }
            }
            if (actual > 0f)
                Bradaza.Audio.R76228.BradazaAudioR76228.ProjectileImpact(gameObject, "shelob_venom", target.AimPoint);
            ShelobAudioR76231(0);
            casting = false;
            // The hero stays busy for the rest of the clip after impact, at least 0.08 s: duration
            // 1.0 with impact 0.45 gives 0.55 s.
            busyUntil = UnityEngine.Mathf.Max(UnityEngine.Time.time + 0.08f, UnityEngine.Time.time + UnityEngine.Mathf.Max(0f, duration - impact));
        }
        /// <summary>
        /// Ground-targeted web: at impact it damages every hittable combatant within webRadius of
        /// the point, roots normal ones and slows bosses, then plays an optional recovery clip.
        /// </summary>
        private System.Collections.IEnumerator ShelobWebR76231(UnityEngine.Vector3 point, Bradaza.Combat.BradazaSourceAttackR76212 sourceAttack)
        {
            var skill = Card.skills[1];
            // The 0.02 tolerance lets a point picked at exactly max range pass despite float
            // error.
            if (BradazaHeroWorldR31.Distance(transform.position, point) > skill.range + 0.02f)
            {
                GetComponent<Bradaza.Player.PlayerCombatController>()?.SetFeedbackR3115(skill.title + ": alan menzil dışında.", 3f);
                yield break;
            }
            BreakStealth();
            casting = true;
            motor?.CancelDestination();
            GetComponent<Bradaza.Player.PlayerCombatController>()?.CancelAttackOrderR3115();
            Face(point);
            if (!ShelobPlayR76231(ShelobWebClipR76231, skill.castTime, out float duration))
            {
                casting = false;
                ShelobMissingClipR76231(ShelobWebClipR76231);
                yield break;
            }
            ready[1] = UnityEngine.Time.time + skill.cooldown;
            abilities?.NotifyR31();
            Bradaza.Audio.R76228.BradazaAudioR76228.ProjectileLaunch(gameObject, "shelob_web", Actor.AimPoint);
            float impact = UnityEngine.Mathf.Min(duration, UnityEngine.Mathf.Max(0.1f, duration * 0.45f));
            float end = UnityEngine.Time.time + impact;
            while (UnityEngine.Time.time < end && Actor.CanUseAbilitiesR29)
                yield return null;
            if (!Actor.CanUseAbilitiesR29)
            {
                casting = false;
                yield break;
            }
            bool caught = false;
            var catchPoint = point;
            // Everything this callback writes is captured by the lambda, so caught and catchPoint
            // reflect the victims Around reported.
            Around(point, shelobSourceR76231.webRadius, false, victim =>
            {
                if (!Bradaza.Combat.BradazaAirRulesR37.CanHit(Actor, victim))
                    return;
                Deal(victim, shelobSourceR76231.webDamageFactor, Bradaza.Combat.BradazaDamageKind.Chemical, drawBeam: false, sourceAttack: sourceAttack);
                // Bosses get a slow for webRootSeconds instead of a root.
                if (BradazaHeroWorldR31.Boss(victim))
                    BradazaHeroWorldR31.Slow(victim, shelobSourceR76231.webBossSlow, shelobSourceR76231.webRootSeconds);
                else
                    BradazaHeroWorldR31.Root(victim, shelobSourceR76231.webRootSeconds);
                // The impact sound plays once, at the first victim caught; if nobody is caught it
                // does not play.
                if (!caught)
                {
                    caught = true;
                    catchPoint = victim.AimPoint;
                }
            });
            if (caught)
                Bradaza.Audio.R76228.BradazaAudioR76228.ProjectileImpact(gameObject, "shelob_web", catchPoint);
            ShelobAudioR76231(1);
            var recover = animationDriver != null ? animationDriver.FindClipR314(ShelobWebRecoverClipR76231) : null;
            // Without a recovery clip the hero still waits a fixed 0.35 s before acting again.
            float recovery = recover != null ? Bradaza.Characters.R27.BradazaCharacterAnimationsR27.CastDurationR314(recover, .35f) : .35f;
            if (recover != null)
                animationDriver.TryPlayR314(recover.name, recovery, true);
            end = UnityEngine.Time.time + recovery;
            while (UnityEngine.Time.time < end && Actor.CanAct)
                yield return null;
            casting = false;
            busyUntil = UnityEngine.Time.time + 0.08f;
        }
        /// <summary>
        /// Tunnel: the hero burrows, becomes hidden and invulnerable, moves to the point,
        /// resurfaces with an exit clip, then fears ordinary units and slows bosses around the
        /// exit.
        /// </summary>
        private System.Collections.IEnumerator ShelobTunnelR76231(UnityEngine.Vector3 point)
        {
            var skill = Card.skills[2];
            // The teleport check here only validates the point before any state changes; it is
            // repeated after the descent in case the ground changed.
            if (!BradazaHeroWorldR31.SafeTeleport(Actor, point, skill.range))
            {
                GetComponent<Bradaza.Player.PlayerCombatController>()?.SetFeedbackR3115(skill.title + ": güvenli ve ulaşılabilir bir zemin seç.", 3f);
                yield break;
            }
            BreakStealth();
            casting = true;
            motor?.CancelDestination();
            GetComponent<Bradaza.Player.PlayerCombatController>()?.CancelAttackOrderR3115();
            Face(point);
            if (!ShelobPlayR76231(ShelobTunnelEnterClipR76231, shelobSourceR76231.tunnelEnterSeconds, out float enterSeconds))
            {
                casting = false;
                ShelobMissingClipR76231(ShelobTunnelEnterClipR76231);
                yield break;
            }
            ready[2] = UnityEngine.Time.time + skill.cooldown;
            abilities?.NotifyR31();
            ShelobAudioR76231(2);
            bool completed = false;
            try
            {
                // Dirt effects and the underground switch come at min(enterSeconds, 0.5). With
                // enterSeconds 1.2 this is 0.5 s, followed by a 0.7 s wait before moving; with 0.3
                // it is 0.3 s and no further wait.
                float dirtAt = UnityEngine.Time.time + UnityEngine.Mathf.Min(enterSeconds, .5f);
                while (UnityEngine.Time.time < dirtAt && Actor.CanUseAbilitiesR29)
                    yield return null;
                // Quitting before going underground is harmless: the finally's restore finds
                // nothing applied.
                if (!Actor.CanUseAbilitiesR29)
                    yield break;
                ShelobOwnFxR76231(BradazaShelobFxR76231.Tunnel(transform.position, false, transform.rotation));
                ShelobEnterUndergroundR76231();
                ShelobCueR76231("tunnel_enter", transform.position, 0.82f);
                float enterEnd = UnityEngine.Time.time + UnityEngine.Mathf.Max(0f, enterSeconds - .5f);
                while (UnityEngine.Time.time < enterEnd && Actor.CanAct)
                    yield return null;
                // Every yield break from here on leaves the hero hidden; the finally always
                // restores renderers, the controller and the tunnel buff.
                if (!Actor.CanAct || !BradazaHeroWorldR31.SafeTeleport(Actor, point, skill.range))
                    yield break;
                ShelobMoveUndergroundR76231(point);
                ShelobOwnFxR76231(BradazaShelobFxR76231.Tunnel(point, true, transform.rotation));
                // Renderers come back before the exit clip so the emergence is visible, while the
                // invulnerable buff stays until the finally.
                ShelobShowTunnelVisualR76231();
                var exit = animationDriver != null ? animationDriver.FindClipR314(ShelobTunnelExitClipR76231) : null;
                if (exit == null)
                {
                    ShelobMissingClipR76231(ShelobTunnelExitClipR76231);
                    yield break;
                }
                float exitSeconds = Bradaza.Characters.R27.BradazaCharacterAnimationsR27.CastDurationR314(exit, shelobSourceR76231.tunnelExitSeconds);
                if (!animationDriver.TryPlayR314(exit.name, exitSeconds, true))
                    yield break;
                ShelobCueR76231("tunnel_exit", point, 0.86f);
                float exitEnd = UnityEngine.Time.time + exitSeconds;
                while (UnityEngine.Time.time < exitEnd && Actor.CanAct)
                    yield return null;
                if (!Actor.CanAct)
                    yield break;
                Around(point, shelobSourceR76231.terrorRadius, false, victim =>
                {
                    if (!Bradaza.Combat.BradazaAirRulesR37.CanHit(Actor, victim))
                        return;
                    // Bosses are slowed, ordinary units are feared away from the exit point, and
                    // combatants that are neither are unaffected.
                    if (BradazaHeroWorldR31.Boss(victim))
                        BradazaHeroWorldR31.Slow(victim, shelobSourceR76231.terrorBossSlow, shelobSourceR76231.terrorBossSlowSeconds);
                    else if (BradazaHeroWorldR31.Ordinary(victim))
                        BradazaHeroWorldR31.Fear(victim, point, shelobSourceR76231.terrorSeconds);
                });
                completed = true;
            }
            finally
            {
                ShelobRestoreTunnelR76231();
                casting = false;
                // The 0.08 s busy time applies only on full completion; an aborted tunnel frees
                // the hero at once.
                busyUntil = UnityEngine.Time.time + (completed ? .08f : 0f);
            }
        }
        /// <summary>
        /// Spiderling brood: it picks spawn ground before casting, replaces existing summons only
        /// once the wind-up succeeds, and shrinks each spawn's visual and collider by
        /// spiderlingScale.
        /// </summary>
        private System.Collections.IEnumerator ShelobSummonR76231()
        {
            var skill = Card.skills[4];
            int availableSlots = UnityEngine.Mathf.Max(0, 16 - BradazaHeroSummonR31.Count);
            // Count is the smallest of count, cap and free global slots, with count and cap
            // floored at 1. Example: count 5, cap 3, 15 summons alive gives 1.
            int count = UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(1, shelobSourceR76231.spiderlingCount), UnityEngine.Mathf.Max(1, shelobSourceR76231.spiderlingCap)), availableSlots);
            var points = new System.Collections.Generic.List<UnityEngine.Vector3>();
            for (int index = 0; index < count; index++)
            {
                // Count here is at least 1 whenever the loop runs; the Max only guards the
                // division.
                float angle = (index + 1) * UnityEngine.Mathf.PI * 2f / UnityEngine.Mathf.Max(1, count);
                if (BradazaHeroWorldR31.Ground(new UnityEngine.Ray(transform.position + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle)) * 2f + UnityEngine.Vector3.up * 2f, UnityEngine.Vector3.down), transform, out var hit))
                    points.Add(hit.point);
            }
            // No free slots means count 0 and no points, so this check also covers a full summon
            // cap.
            if (Card.summonPrefab == null || points.Count == 0 || availableSlots == 0)
            {
                GetComponent<Bradaza.Player.PlayerCombatController>()?.SetFeedbackR3115(skill.title + ": yavru kaynağı, boş birlik yuvası veya uygun zemin yok.", 3f);
                yield break;
            }
            BreakStealth();
            casting = true;
            motor?.CancelDestination();
            GetComponent<Bradaza.Player.PlayerCombatController>()?.CancelAttackOrderR3115();
            if (!ShelobPlayR76231(ShelobSummonClipR76231, skill.castTime, out float duration))
            {
                casting = false;
                ShelobMissingClipR76231(ShelobSummonClipR76231);
                yield break;
            }
            ready[4] = UnityEngine.Time.time + skill.cooldown;
            abilities?.NotifyR31();
            // Wind-up is 35 percent of the clip, with the same 0.1 s floor and clip-length ceiling
            // as the poison impact.
            float end = UnityEngine.Time.time + UnityEngine.Mathf.Min(duration, UnityEngine.Mathf.Max(0.1f, duration * 0.35f));
            while (UnityEngine.Time.time < end && Actor.CanUseAbilitiesR29)
                yield return null;
            if (!Actor.CanUseAbilitiesR29)
            {
                casting = false;
                yield break;
            }
            // Old summons are retired only after a successful wind-up, so an interrupted cast
            // keeps the previous brood.
            foreach (var old in summons)
            {
                if (old != null)
                    old.Retire();
            }
            summons.Clear();
            // The scale is floored at 0.1 so a zero value cannot produce an invisible or
            // collider-less spawn.
            float scale = UnityEngine.Mathf.Max(0.1f, shelobSourceR76231.spiderlingScale);
            bool created = false;
            foreach (var target in points)
            {
                var spawned = BradazaHeroSummonR31.Create(this, Card.summonPrefab, target, shelobSourceR76231.spiderlingLifetime, Actor.MaxHealth * shelobSourceR76231.spiderlingHealthFactor, Actor.AttackDamage * shelobSourceR76231.spiderlingDamageFactor, shelobSourceR76231.spiderlingAttackInterval, false);
                if (spawned == null)
                    continue;
                spawned.gameObject.name = "Yakutgöz Yavrusu";
                var spawnedCombatant = spawned.GetComponent<Bradaza.Combat.Combatant>();
                // Scaling multiplies the current visual scale, so the prefab's own scale is kept.
                if (spawnedCombatant != null && spawnedCombatant.VisualRoot != null)
                    spawnedCombatant.VisualRoot.transform.localScale = UnityEngine.Vector3.Scale(spawnedCombatant.VisualRoot.transform.localScale, UnityEngine.Vector3.one * scale);
                var spawnedController = spawned.GetComponent<UnityEngine.CharacterController>();
                if (spawnedController != null)
                {
                    // The CharacterController's height, radius and center are scaled with the
                    // visual so the collider matches the smaller model.
                    spawnedController.height *= scale;
                    spawnedController.radius *= scale;
                    spawnedController.center *= scale;
                }
                summons.Add(spawned);
                created = true;
            }
            if (created)
                ShelobCueR76231("brood", transform.position, 0.88f);
            ShelobAudioR76231(4);
            casting = false;
            // Busy time is 40 percent of the clip, at least 0.08 s.
            busyUntil = UnityEngine.Time.time + UnityEngine.Mathf.Max(0.08f, duration * 0.4f);
        }
        /// <summary>
        /// Plays a named clip for at least the given minimum time, via CastDurationR314. On false,
        /// duration is 0 and the caller reports the missing clip.
        /// </summary>
        private bool ShelobPlayR76231(string clipId, float minimum, out float duration)
        {
            duration = 0f;
            var clip = animationDriver != null ? animationDriver.FindClipR314(clipId) : null;
            // Both a missing driver and a driver not yet ready count as a missing clip.
            if (clip == null || animationDriver == null || !animationDriver.ReadyR314)
                return false;
            duration = Bradaza.Characters.R27.BradazaCharacterAnimationsR27.CastDurationR314(clip, minimum);
            return animationDriver.TryPlayR314(clip.name, duration, true);
        }
        private void ShelobMissingClipR76231(string clipId)
        {
            Bradaza.Core.GameSignals.RaiseMessage("Yakutgöz gerçek animasyonu hazır değil: " + clipId);
        }
        private void ShelobAudioR76231(int slot)
        {
            Bradaza.Audio.R76228.BradazaAudioR76228.SkillExecuted(this, slot);
        }
        private void ShelobCueR76231(string action, UnityEngine.Vector3 point, float volume = 0.8f)
        {
            Bradaza.Audio.R76228.BradazaAudioR76228.Creature(gameObject, "shelob", action, point, volume);
        }
        private void ShelobBasicImpactAudioR76231(Bradaza.Combat.Combatant target, float actual)
        {
            if (!ShelobR76231 || target == null || actual <= 0f)
                return;
            Bradaza.Audio.R76228.BradazaAudioR76228.HeroBasicImpact(this, target.AimPoint);
        }
        private void ShelobDeathAudioR76231()
        {
            if (ShelobR76231)
                Bradaza.Audio.R76228.BradazaAudioR76228.HeroDied(this);
        }
        /// <summary>
        /// Registers SHELOB effects so they are tracked with the other owned effects; null results
        /// from effect factories are ignored.
        /// </summary>
        private void ShelobOwnFxR76231(UnityEngine.GameObject fx)
        {
            if (fx == null)
                return;
            ownedFx.RemoveAll(item => item == null);
            ownedFx.Add(fx);
        }
        /// <summary>
        /// Hides the hero underground: a hidden, invulnerable buff, all renderers forced off, and
        /// the CharacterController disabled, with prior states saved for restoring.
        /// </summary>
        private void ShelobEnterUndergroundR76231()
        {
            // The buff is removed in ShelobRestoreTunnelR76231 under the key Prefix +
            // shelobTunnel, which must match the id used here.
            Buff(Actor, "shelobTunnel", "shelobTunnel", new Bradaza.Characters.R27.BradazaSkillModifiersR29 { hidden = true, invulnerable = true }, -1f);
            shelobTunnelEffectAppliedR76231 = true;
            shelobTunnelRenderersR76231.Clear();
            foreach (var renderer in Actor.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                if (renderer == null)
                    continue;
                // Each renderer's own prior flag is saved, so renderers that were already hidden
                // stay hidden after restore. Inactive children are included.
                shelobTunnelRenderersR76231[renderer] = renderer.forceRenderingOff;
                renderer.forceRenderingOff = true;
            }
            shelobTunnelControllerR76231 = GetComponent<UnityEngine.CharacterController>();
            if (shelobTunnelControllerR76231 != null)
            {
                // The captured flag separates "no controller found" from "controller was
                // disabled", so restore only touches a controller it recorded.
                shelobTunnelControllerWasEnabledR76231 = shelobTunnelControllerR76231.enabled;
                shelobTunnelControllerCapturedR76231 = true;
                if (shelobTunnelControllerR76231.enabled)
                    shelobTunnelControllerR76231.enabled = false;
            }
        }
        /// <summary>
        /// Teleports while underground. The trample baseline moves to the destination so the jump
        /// is not counted as speed on the next sample, where 8 units in 0.2 s would read as 40
        /// units per second.
        /// </summary>
        private void ShelobMoveUndergroundR76231(UnityEngine.Vector3 point)
        {
            transform.position = point;
            shelobTramplePositionR76231 = point;
            shelobTrampleSampleAtR76231 = UnityEngine.Time.time;
            // Syncing transforms lets physics queries such as the terror Around see the new
            // position in the same frame.
            UnityEngine.Physics.SyncTransforms();
        }
        private void ShelobShowTunnelVisualR76231()
        {
            foreach (var saved in shelobTunnelRenderersR76231)
            {
                if (saved.Key != null)
                    saved.Key.forceRenderingOff = saved.Value;
            }
            // Clearing the saved map makes a second call a no-op, since both the tunnel exit and
            // the restore call this.
            shelobTunnelRenderersR76231.Clear();
        }
        /// <summary>
        /// Undoes ShelobEnterUndergroundR76231 in full. Each part is guarded by its own flag or
        /// saved data, so calling it when nothing was applied changes nothing.
        /// </summary>
        private void ShelobRestoreTunnelR76231()
        {
            ShelobShowTunnelVisualR76231();
            if (shelobTunnelControllerCapturedR76231 && shelobTunnelControllerR76231 != null)
                shelobTunnelControllerR76231.enabled = shelobTunnelControllerWasEnabledR76231;
            shelobTunnelControllerR76231 = null;
            shelobTunnelControllerCapturedR76231 = false;
            if (shelobTunnelEffectAppliedR76231 && Actor != null)
                Bradaza.Characters.R27.BradazaCharacterEffectsR29.Ensure(Actor).Remove(Prefix + "shelobTunnel");
            shelobTunnelEffectAppliedR76231 = false;
        }
        private bool WizardSourceSkillR76211(int slot)
        {
            // Only card K09's slots 1, 2 and 4 take this path.
            return Card != null && Card.id == "K09" && (slot == 1 || slot == 2 || slot == 4);
        }
        private bool WizardReadyR76211(out string reason)
        {
            return BradazaWizardSourceFxR76211.Ready(Actor, out reason);
        }
        /// <summary>
        /// Ends any in-progress K09 cast. It bumps the generation counter, clears the state field
        /// before touching the old state, marks it interrupted and cancels its effects.
        /// </summary>
        private void WizardCleanupR76211()
        {
            wizardCastGenerationR76211++;
            var state = wizardCastStateR76211;
            wizardCastStateR76211 = null;
            if (state == null)
                return;
            state.interrupted = true;
            if (state.fx != null)
                state.fx.Cancel();
        }
    }
}
