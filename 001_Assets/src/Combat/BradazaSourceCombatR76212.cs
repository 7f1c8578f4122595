/*
 * Describes an attack and decides how a hit between two Combatants is scored under source balance
 * profiles. An attack struct records its origin's balance owner and version when it is built.
 * Route later compares that record with the live origin, so it rejects a hit whose origin has
 * changed owner or version in the meantime. Route returns Legacy when neither side has an owner,
 * Profile when both share one live owner and have profiles, and Reject otherwise. PrimaryKind and
 * LegacyKind translate between the legacy and source damage kinds. MixedFactor blends armor
 * multipliers for a primary and a secondary kind, with optional overlays and a policy hook.
 */
using System;
using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>
    /// An immutable attack description with an optional captured origin, used as the input to Route
    /// and the kind helpers.
    /// </summary>
    public readonly struct BradazaSourceAttackR76212
    {
        public BradazaSourceAttackR76212(
            BradazaSourceDamageKindR76212 primary,
            string key=null,
            Combatant origin=null,
            BradazaSourceDamageKindR76212 secondary=BradazaSourceDamageKindR76212.Unspecified,
            float secondaryFraction=0f)
        {
            // Runs the ensure hook before reading owner and version, so any setup the hook
            // performs is what gets captured.
            BradazaSourceCombatR76212.EnsureActor(origin);
            Primary=primary;Secondary=secondary;
            // Clamps the fraction to 0..1. It becomes 0 when there is no secondary kind or the
            // input is NaN or infinite. For example, 1.4 becomes 1, and 0.3 with an Unspecified
            // secondary becomes 0.
            SecondaryFraction=BradazaSourceCombatR76212.Finite(secondaryFraction)&&
                              secondary!=BradazaSourceDamageKindR76212.Unspecified
                              ?Mathf.Clamp01(secondaryFraction):0f;
            // The cast to object tests the raw reference, so a destroyed but still-referenced
            // origin counts as captured. The owner and version below use Unity's equality, so for
            // that origin they read null and 0.
            Key=key; Origin=origin; OriginOwnerCaptured=(object)origin!=null;
            OriginOwner=origin!=null?origin.SourceBalanceOwnerR76212:null;
            OriginVersion=origin!=null?origin.SourceBalanceVersionR76212:0;
        }

        /// <summary>
        /// Keeps the captured origin, owner and version and does not call EnsureActor again. Only
        /// the kinds, the fraction and, when non-null, the key change.
        /// </summary>
        public BradazaSourceAttackR76212 WithKinds(
            BradazaSourceDamageKindR76212 primary,
            BradazaSourceDamageKindR76212 secondary=BradazaSourceDamageKindR76212.Unspecified,
            float secondaryFraction=0f,string key=null)
        {
            return new BradazaSourceAttackR76212(this,primary,secondary,secondaryFraction,key);
        }
        private BradazaSourceAttackR76212(BradazaSourceAttackR76212 captured,
            BradazaSourceDamageKindR76212 primary,BradazaSourceDamageKindR76212 secondary,
            float secondaryFraction,string key)
        {
            Primary=primary;Secondary=secondary;
            SecondaryFraction=BradazaSourceCombatR76212.Finite(secondaryFraction)&&
                              secondary!=BradazaSourceDamageKindR76212.Unspecified
                              ?Mathf.Clamp01(secondaryFraction):0f;
            Key=key??captured.Key;Origin=captured.Origin;
            OriginOwnerCaptured=captured.OriginOwnerCaptured;
            OriginOwner=captured.OriginOwner;OriginVersion=captured.OriginVersion;
        }
        public BradazaSourceDamageKindR76212 Primary{get;}
        public BradazaSourceDamageKindR76212 Secondary{get;}
        public float SecondaryFraction{get;}
        public string Key{get;}
        public Combatant Origin{get;}
        public bool OriginOwnerCaptured{get;}
        public object OriginOwner{get;}
        public int OriginVersion{get;}
    }

    public static class BradazaSourceCombatR76212
    {
        /// <summary>
        /// Clears the static event and the re-entry set at subsystem registration, so handlers and
        /// guards do not carry over between play sessions while static state survives.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetHooksR76212()
        {
            EnsureActorR76212=null;ensuringActorsR76212.Clear();
        }

        public static event Action<Combatant> EnsureActorR76212;
        private static readonly System.Collections.Generic.HashSet<Combatant>
            ensuringActorsR76212=new System.Collections.Generic.HashSet<Combatant>();

        /// <summary>
        /// Returns early for a null actor, when there are no subscribers, or when the actor is
        /// already being ensured further up the call stack. This stops a hook that builds an attack
        /// for the same actor from recursing. The finally block clears the guard even if the hook
        /// throws.
        /// </summary>
        public static void EnsureActor(Combatant actor)
        {
            Action<Combatant> hook=EnsureActorR76212;
            if(actor==null||hook==null||!ensuringActorsR76212.Add(actor))return;
            try{hook(actor);}finally{ensuringActorsR76212.Remove(actor);}
        }

        public static bool Finite(float value)
        {
            return !float.IsNaN(value)&&!float.IsInfinity(value);
        }

        /// <summary>
        /// A plain object counts as alive when it is non-null. A Unity object must also not be
        /// destroyed, which Unity's overloaded != checks.
        /// </summary>
        public static bool OwnerAlive(object owner)
        {
            if(owner==null)return false;
            return !(owner is UnityEngine.Object unityOwner)||unityOwner!=null;
        }

        /// <summary>
        /// origin is the captured attack origin when one was captured, otherwise the credited
        /// attacker. It is set even when the result is Reject.
        /// </summary>
        public static BradazaSourceDamageRouteR76212 Route(Combatant target,
            Combatant creditedAttacker,BradazaSourceAttackR76212 attack,
            out Combatant origin)
        {
            origin=attack.OriginOwnerCaptured?attack.Origin:creditedAttacker;
            if(target==null)return BradazaSourceDamageRouteR76212.Reject;
            // Rejects when a captured origin is gone or its owner or version no longer matches the
            // values recorded at capture.
            if(attack.OriginOwnerCaptured&&
               (origin==null||attack.OriginOwner!=origin.SourceBalanceOwnerR76212||
                attack.OriginVersion!=origin.SourceBalanceVersionR76212))
                return BradazaSourceDamageRouteR76212.Reject;
            object originOwner=origin!=null?origin.SourceBalanceOwnerR76212:null;
            object targetOwner=target.SourceBalanceOwnerR76212;
            // With no owner on either side the hit follows legacy rules. A null origin reaches
            // this point only together with an owner-less target.
            if(originOwner==null&&targetOwner==null)return
                BradazaSourceDamageRouteR76212.Legacy;
            // Rejects mixed ownership, a destroyed owner, or a missing profile on either side. A
            // null origin fails OwnerAlive first, so origin is never dereferenced while null.
            if(!OwnerAlive(originOwner)||!OwnerAlive(targetOwner)||
               originOwner!=targetOwner||origin.SourceProfileR76212==null||
               target.SourceProfileR76212==null)
                return BradazaSourceDamageRouteR76212.Reject;
            // When a credited attacker is given, it must also share the target's owner, even if it
            // differs from origin.
            if(creditedAttacker!=null&&
               creditedAttacker.SourceBalanceOwnerR76212!=targetOwner)
                return BradazaSourceDamageRouteR76212.Reject;
            return BradazaSourceDamageRouteR76212.Profile;
        }

        /// <summary>
        /// An explicit Primary wins. Otherwise the legacy kind is mapped: HeroRanged becomes Pierce
        /// only when the origin profile's default is Pierce. Unlisted legacy kinds take the origin
        /// profile's defaultAttack, or Default when there is no profile.
        /// </summary>
        public static BradazaSourceDamageKindR76212 PrimaryKind(
            BradazaSourceAttackR76212 attack,BradazaDamageKind legacyKind,
            BradazaSourceProfileR76212 originProfile=null)
        {
            if(attack.Primary!=BradazaSourceDamageKindR76212.Unspecified)
                return attack.Primary;
            switch(legacyKind)
            {
                case BradazaDamageKind.Hero:return BradazaSourceDamageKindR76212.Hero;
                case BradazaDamageKind.HeroRanged:
                    return originProfile!=null&&
                           originProfile.defaultAttack==
                           BradazaSourceDamageKindR76212.Pierce
                           ?BradazaSourceDamageKindR76212.Pierce
                           :BradazaSourceDamageKindR76212.HeroRanged;
                case BradazaDamageKind.Flame:return BradazaSourceDamageKindR76212.Flame;
                case BradazaDamageKind.Magic:return BradazaSourceDamageKindR76212.Magic;
                case BradazaDamageKind.Ice:return BradazaSourceDamageKindR76212.Ice;
                case BradazaDamageKind.Siege:return BradazaSourceDamageKindR76212.Siege;
                case BradazaDamageKind.Structural:
                    return BradazaSourceDamageKindR76212.Structural;
                case BradazaDamageKind.Crush:return BradazaSourceDamageKindR76212.Crush;
                default:
                    return originProfile!=null
                        ?originProfile.defaultAttack
                        :BradazaSourceDamageKindR76212.Default;
            }
        }

        /// <summary>
        /// The mapping is many-to-one, so a round trip through PrimaryKind can lose detail; for
        /// example, Poison maps to Magic. Every kind not listed here, Hero included, maps to Hero.
        /// </summary>
        public static BradazaDamageKind LegacyKind(BradazaSourceDamageKindR76212 kind)
        {
            switch(kind)
            {
                case BradazaSourceDamageKindR76212.Pierce:
                case BradazaSourceDamageKindR76212.HeroRanged:
                    return BradazaDamageKind.HeroRanged;
                case BradazaSourceDamageKindR76212.Magic:
                case BradazaSourceDamageKindR76212.Poison:
                case BradazaSourceDamageKindR76212.Force:return BradazaDamageKind.Magic;
                case BradazaSourceDamageKindR76212.Flame:
                case BradazaSourceDamageKindR76212.LogicalFire:return BradazaDamageKind.Flame;
                case BradazaSourceDamageKindR76212.Ice:return BradazaDamageKind.Ice;
                case BradazaSourceDamageKindR76212.Siege:return BradazaDamageKind.Siege;
                case BradazaSourceDamageKindR76212.Structural:
                    return BradazaDamageKind.Structural;
                case BradazaSourceDamageKindR76212.Crush:
                case BradazaSourceDamageKindR76212.FlyInto:return BradazaDamageKind.Crush;
                case BradazaSourceDamageKindR76212.Unspecified:
                case BradazaSourceDamageKindR76212.Default:return BradazaDamageKind.Default;
                default:return BradazaDamageKind.Hero;
            }
        }

        /// <summary>
        /// True whenever the legacy mapping gives Magic, Flame or Ice. That includes Poison, Force
        /// and LogicalFire.
        /// </summary>
        public static bool UsesMagicEquipment(BradazaSourceDamageKindR76212 kind)
        {
            BradazaDamageKind legacy=LegacyKind(kind);
            return legacy==BradazaDamageKind.Magic||legacy==BradazaDamageKind.Flame||
                   legacy==BradazaDamageKind.Ice;
        }

        /// <summary>
        /// Weighted blend in which the primary gets share 1-f and the secondary gets share f. Each
        /// term is the policy-adjusted armor factor times a non-negative overlay. Example: primary
        /// factor 0.5, secondary factor 2, f 0.25 and overlays 1 give 0.5*0.75+2*0.25=0.875.
        /// </summary>
        public static float MixedFactor(BradazaSourceProfileR76212 target,
            BradazaSourceDamageKindR76212 primary,
            BradazaSourceDamageKindR76212 secondary,float secondaryFraction,
            float primaryOverlay=1f,float secondaryOverlay=1f,
            IBradazaSourceIncomingDamageR76212 policy=null)
        {
            if(target==null)return 1f;
            float fraction=secondary!=BradazaSourceDamageKindR76212.Unspecified&&
                           Finite(secondaryFraction)
                           ?Mathf.Clamp01(secondaryFraction):0f;
            return SourceTaken(target,primary,policy)*Mathf.Max(0f,primaryOverlay)*
                       (1f-fraction)+
                   (fraction>0f?SourceTaken(target,secondary,policy)*
                       Mathf.Max(0f,secondaryOverlay)*fraction:0f);
        }

        /// <summary>
        /// The policy may rewrite the configured factor. A non-finite result falls back to the
        /// configured value, and a negative one is raised to 0.
        /// </summary>
        private static float SourceTaken(BradazaSourceProfileR76212 target,
            BradazaSourceDamageKindR76212 kind,IBradazaSourceIncomingDamageR76212 policy)
        {
            float configured=target.Factor(kind);
            if(policy==null)return configured;
            float adjusted=policy.SourceArmorTakenR76212(kind,configured);
            return Finite(adjusted)?Mathf.Max(0f,adjusted):configured;
        }

        /// <summary>
        /// Ratio of the legacy armor curves at base and effective armor. Example: base 50 and
        /// effective 20 give 150/120=1.25, so lowered armor raises damage taken. Negative inputs
        /// count as 0, and non-finite inputs give 1.
        /// </summary>
        public static float ArmorOverlayFactor(float legacyBaseArmor,
            float legacyEffectiveArmor)
        {
            if(!Finite(legacyBaseArmor)||!Finite(legacyEffectiveArmor))return 1f;
            return (100f+Mathf.Max(0f,legacyBaseArmor))/
                   (100f+Mathf.Max(0f,legacyEffectiveArmor));
        }
    }
}
