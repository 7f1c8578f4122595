/*
 * Starts at most one Resources.LoadAsync of an animation bank at a time, choosing the waiting
 * component nearest the player (or the main camera) on the horizontal plane, and passes the loaded
 * bank back through Complete or Fail. Released counts build up through NoteRelease and eventually
 * trigger Resources.UnloadUnusedAssets, and no new load starts until that unload finishes.
 * Separately, a bounty component adds gold when its combatant's hit leaves the victim dead and
 * raises Changed with the new total.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    /// <summary>Coordinates character animation imports so combat/UI frames do not wait on each animation file.</summary>
    public sealed class BradazaAnimationQueueR387 : MonoBehaviour
    {
        private static BradazaAnimationQueueR387 instance;
        private static readonly List<BradazaDeferredAnimationsR387> waiting = new List<BradazaDeferredAnimationsR387>();
        private ResourceRequest request; private AsyncOperation cleanup;
        private BradazaDeferredAnimationsR387 owner; private PlayerMotor player;
        private float nextScan, nextPlayerScan, lastCleanup; private int released;

        /// <summary>
        /// Clears static state at subsystem registration, so an instance or waiters from an earlier
        /// play session are not reused when static fields survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() { instance = null; waiting.Clear(); }

        internal static void Enqueue(BradazaDeferredAnimationsR387 value)
        {
            if (!Application.isPlaying || !value) return;
            if (!waiting.Contains(value)) waiting.Add(value);
            // The host is created lazily on the first enqueue and kept across scene loads.
            if (!instance) { var host = new GameObject("Bradaza_AnimationQueue_R387"); instance = host.AddComponent<BradazaAnimationQueueR387>(); DontDestroyOnLoad(host); }
        }
        internal static void Remove(BradazaDeferredAnimationsR387 value) { waiting.Remove(value); }
        internal static void NoteRelease() { if (instance) instance.released++; }

        private void Update()
        {
            if (cleanup != null)
            {
                // A pending unload blocks both finishing a load and starting a new one.
                if (!cleanup.isDone) return;
                cleanup = null;
            }
            if (request != null)
            {
                if (!request.isDone) return;
                // The slot is freed before Complete runs, so a throwing Complete cannot leave the
                // queue stuck. The bank is null if the asset is missing or of another type.
                var completed = owner; var bank = request.asset as BradazaAnimationBankR387; request = null; owner = null;
                if (completed && completed.Needed)
                {
                    try { completed.Complete(bank); }
                    catch (Exception exception) { completed.Fail(exception.Message); }
                }
                nextScan = Time.unscaledTime + .1f; return;
            }
            // Speculative imports yield to live 3D/menu transitions. One queued
            // Resources import per frame remains enough for character switching.
            if (Time.unscaledTime < nextScan || Time.timeScale <= 0f || HeroSelectionScreen.ActiveScreen) return;
            nextScan = Time.unscaledTime + .1f;
            // When no player exists, the scene is searched at most once per second.
            if (!player && Time.unscaledTime >= nextPlayerScan)
            {
                player = UnityEngine.Object.FindAnyObjectByType<PlayerMotor>();
                nextPlayerScan = Time.unscaledTime + 1f;
            }
            Vector3 center;
            if (player) center = player.transform.position;
            else if (Camera.main) center = Camera.main.transform.position;
            else return;

            // Squared-distance limits: 1225 is 35 units around the player and 3600 is 60 units
            // around the camera. Waiters outside the limit stay queued.
            BradazaDeferredAnimationsR387 closest = null; float best = player ? 1225f : 3600f;
            for (int index = waiting.Count - 1; index >= 0; index--)
            {
                var candidate = waiting[index];
                // Destroyed or no-longer-needed waiters are pruned here. Iterating backwards keeps
                // RemoveAt safe, and on equal distance the lower index wins.
                if (!candidate || !candidate.Needed) { waiting.RemoveAt(index); continue; }
                var delta = candidate.transform.position - center; delta.y = 0f;
                float distance = delta.sqrMagnitude;
                if (distance <= best) { best = distance; closest = candidate; }
            }
            if (closest)
            {
                // The chosen waiter leaves the list before loading, and a failed start does not
                // requeue it.
                waiting.Remove(closest); owner = closest;
                try
                {
                    request = Resources.LoadAsync<BradazaAnimationBankR387>(closest.BankPath);
                    if (request == null)
                    {
                        owner = null;
                        closest.Fail("Animasyon yuklemesi baslatilamadi: " + closest.BankPath);
                    }
                }
                catch (Exception exception)
                {
                    owner = null;
                    closest.Fail(exception.Message);
                }
                return;
            }
            // Cleanup runs only when nothing was in range, after 8 releases and at least 30
            // seconds since the last unload.
            if (released >= 8 && Time.unscaledTime - lastCleanup >= 30f)
            {
                released = 0; lastCleanup = Time.unscaledTime;
                cleanup = Resources.UnloadUnusedAssets();
            }
        }
        /// <summary>
        /// Only the registered instance resets the shared state, so a stray duplicate being
        /// destroyed leaves it alone.
        /// </summary>
        private void OnDestroy() { if (instance == this) { instance = null; waiting.Clear(); } }
    }

    /// <summary>Awards gold scaled by the bounty effect when a hit defeats an enemy.</summary>
    [DisallowMultipleComponent][RequireComponent(typeof(Combatant))]
    public sealed class BradazaBountyR30 : MonoBehaviour
    {
        [SerializeField] private int gold;
        private Combatant actor; private BradazaCharacterEffectsR29 effects;
        public int Gold => gold;
        public event Action<int> Changed;
        private void Awake() { actor=GetComponent<Combatant>(); effects=BradazaCharacterEffectsR29.Ensure(actor); }
        private void OnEnable() { if(!actor)actor=GetComponent<Combatant>(); actor.DamageDealtR29+=OnHit; }
        private void OnDisable() { if(actor)actor.DamageDealtR29-=OnHit; }
        private void OnHit(Combatant victim,DamageInfo damage)
        {
            // Pays only when the victim is no longer alive after the hit and a positive bounty
            // exists.
            if(!victim || victim.IsAlive || !effects || effects.Bounty<=0f) return;
            // Ten percent of base max health times bounty, at least 1. Example: 200 health and
            // bounty 1.5 gives 30; 3 health and bounty 1 gives 0.3, which rounds to 0 and is
            // raised to 1.
            int reward=Mathf.Max(1,Mathf.RoundToInt(victim.BaseMaxHealth*.10f*effects.Bounty));
            gold+=reward; Changed?.Invoke(gold);
        }
    }
}
