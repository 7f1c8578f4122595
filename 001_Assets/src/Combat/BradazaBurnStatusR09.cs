/*
 * Applies fire-skill hits and the burn that follows them. Hit deals the direct damage while
 * marking the target as the explicit fire target, then calls Ignite only if health dropped, the
 * target lived and, for ents, ignition is allowed. Ignite reuses or adds a burn component on the
 * target, settles ticks already due, and feeds the clock, which tracks tick size, expiry and next
 * tick time in seconds. Update drains due ticks once per second and calls Clear when the clock
 * runs out, the target dies, or an ent session changes; Clear removes the status entry, the effect
 * and the source credit.
 */
using System;
using UnityEngine;

namespace Bradaza.Combat {
/// <summary>Pure burn timing. Every successful hit can extend the expiry; a new hit can only raise the tick size.</summary>
public sealed class BradazaBurnClockR09 {
    public float DamagePerTick{get;private set;}
    public double ExpiresAt{get;private set;}
    public double NextTickAt{get;private set;}
    /// <summary>
    /// The 1e-6 tolerance lets a tick that falls exactly on the expiry still count. For example, a
    /// burn applied at 0 for 3 seconds ticks at 1, 2 and 3.
    /// </summary>
    public bool HasPendingTicks=>DamagePerTick>0f&&NextTickAt<=ExpiresAt+1e-6;

    /// <returns>True when this hit starts a burn or matches or raises its tick size.</returns>
    public bool Apply(double now,float damagePerTick,double duration){
        // Durations under one second are rejected because the first tick lands one second after
        // the start. Rejected calls leave the state untouched.
        if(damagePerTick<=0f||duration<1d)return false;
        // A fresh burn starts when none exists or the old one has expired. This is the only branch
        // that resets the tick schedule.
        if(DamagePerTick<=0f||now>ExpiresAt+1e-6){
            DamagePerTick=damagePerTick;ExpiresAt=now+duration;NextTickAt=now+1d;return true;
        }
        // On a refresh the tick schedule is kept, so reapplying never delays the next tick. An
        // equal tick size still counts as improved. Example: a burn of 10 per tick expiring at 5,
        // hit at 4 by 8 per tick for 3 seconds, stays at 10, moves expiry to 7 and returns false.
        var improved=damagePerTick>=DamagePerTick;
        DamagePerTick=Math.Max(DamagePerTick,damagePerTick);
        ExpiresAt=Math.Max(ExpiresAt,now+duration);
        return improved;
    }

    public bool TryTick(double now,out float damage){
        // Yields at most one tick per call, so callers loop to catch up after a long frame.
        damage=0f;if(!HasPendingTicks||NextTickAt>now+1e-6)return false;
        damage=DamagePerTick;NextTickAt+=1d;return true;
    }

    /// <summary>
    /// A zero tick size makes HasPendingTicks false and sends the next Apply down the fresh-start
    /// path.
    /// </summary>
    public void Clear(){DamagePerTick=0f;ExpiresAt=NextTickAt=0d;}
}

[DisallowMultipleComponent,RequireComponent(typeof(Combatant))]
public sealed class BradazaBurnStatusR09:MonoBehaviour{
    Combatant target;readonly BradazaBurnClockR09 clock=new BradazaBurnClockR09();
    GameObject source,effect;
    BradazaSourceAttackR76212 sourceAttackR76212;
    Bradaza.Combat.R40.BradazaStatusSourceR40.Info sourceR40;
    /// <summary>
    /// -1 means the burn is not tied to an ent session. Otherwise it holds the target's
    /// SourceBalanceVersionR76212 at ignition, and any later mismatch drops the burn.
    /// </summary>
    int entSessionR76213=-1;
    /// <summary>
    /// True only while Tick is inside ApplyDamage. The old value is restored afterwards, so nested
    /// damage keeps the outer state.
    /// </summary>
    public static bool IsApplyingTick{get;private set;}
    /// <summary>Target of the explicit fire hit currently being applied.</summary>
    static Combatant explicitTargetR76213;
    internal static bool ExplicitHitR76213(Combatant actor)=>object.ReferenceEquals(explicitTargetR76213,actor);
    public bool IsBurning=>clock.HasPendingTicks;

    /// <summary>Single entry point for burn ability damage. The skill chooses the burn ratio and duration.</summary>
    public static void Ignite(Combatant target,GameObject source,float attackPower,BradazaFireHitR09 skill,BradazaSourceAttackR76212 sourceAttack=default){
        if(target==null||!target.IsAlive||!target.isActiveAndEnabled||attackPower<=0f)return;
        if(sourceAttack.OriginOwnerCaptured){BradazaSourceCombatR76212.EnsureActor(sourceAttack.Origin);BradazaSourceCombatR76212.EnsureActor(target);}
        float ratio;double duration;
        // A rejected source route applies no burn.
        if(sourceAttack.OriginOwnerCaptured&&BradazaSourceCombatR76212.Route(target,source!=null?source.GetComponentInParent<Combatant>():null,sourceAttack,out _)==BradazaSourceDamageRouteR76212.Reject)return;
        // Picks the per-tick share of attack power and the duration; any unlisted skill takes the
        // default. Example: Fireball with attack power 200 gives 24 per tick for 3 seconds,
        // ticking at 1, 2 and 3 for 72 in total.
        switch(skill){
            case BradazaFireHitR09.Basic:ratio=.08f;duration=2d;break;
            case BradazaFireHitR09.Fireball:ratio=.12f;duration=3d;break;
            case BradazaFireHitR09.Dash:ratio=.10f;duration=3d;break;
            case BradazaFireHitR09.Vortex:ratio=.10f;duration=3d;break;
            case BradazaFireHitR09.Armor:ratio=.08f;duration=2d;break;
            default:ratio=.18f;duration=4d;break;
        }
        var burn=target.GetComponent<BradazaBurnStatusR09>();
        if(burn==null)burn=target.gameObject.AddComponent<BradazaBurnStatusR09>();
        // A burn from an outdated ent session is dropped before the new hit.
        if(burn.entSessionR76213>=0&&burn.entSessionR76213!=target.SourceBalanceVersionR76212)burn.Clear();
        // Due ticks from the current burn are applied at the old tick size before the new hit
        // changes the clock.
        burn.Tick(Time.timeAsDouble);
        if(!target.IsAlive)return; // A pending burn tick already killed the target.
        var entSession=BradazaEntFireMotionR76213.IsEnt(target);
        if(entSession){burn.entSessionR76213=target.SourceBalanceVersionR76212;sourceAttack=sourceAttack.WithKinds(BradazaSourceDamageKindR76212.Flame,BradazaSourceDamageKindR76212.Unspecified,0f,"ent:burn");}
        // Source credit is replaced only when Apply returns true, so a weaker hit extends the
        // duration but keeps the stronger source. Basic passes ability index -1; other skills pass
        // their enum value minus one.
        if(burn.clock.Apply(Time.timeAsDouble,attackPower*ratio,duration)){burn.source=source;burn.sourceAttackR76212=sourceAttack;burn.sourceR40=Bradaza.Combat.R40.BradazaStatusSourceR40.Ability(source,skill==BradazaFireHitR09.Basic?-1:(int)skill-1);}
        // The status entry is rewritten on every hit with the current tick size, shown to one
        // decimal, and the new expiry.
        Bradaza.Combat.R40.BradazaStatusListR40.Ensure(target).Put("burn","burn","Yanıyorsun",burn.clock.DamagePerTick.ToString("0.#")+" ateş hasarı / sn",(float)burn.clock.ExpiresAt,()=>burn!=null&&burn.IsBurning,burn.sourceR40);
        if(burn.effect==null)burn.effect=BradazaFireFxR09.Burning(target.transform);
        if(entSession)BradazaEntFireMotionR76213.React(target,source,burn.effect);
    }

    /// <summary>Shared fire hit path: explicit skill damage first, then a burn.</summary>
    public static bool Hit(GameObject source,Combatant target,float damage,float attackPower,BradazaFireHitR09 skill,BradazaSourceAttackR76212 sourceAttack=default){
        if(target==null||!target.IsAlive)return false;
        var before=target.CurrentHealth;
        // The previous marker is restored in finally, so nested Hit calls and exceptions cannot
        // leave a stale explicit target.
        var previous=explicitTargetR76213;
        try{
            explicitTargetR76213=target;
            target.ApplyDamage(new DamageInfo(source,damage,target.AimPoint,BradazaDamageKind.Flame,sourceAttack));
        }finally{explicitTargetR76213=previous;}
        // If ApplyDamage did not lower health, no burn starts.
        var damaged=target.CurrentHealth<before;
        if(damaged&&target.IsAlive&&(!BradazaEntFireMotionR76213.IsEnt(target)||BradazaEntIgnitionR76213.CanIgnite(new DamageInfo(source,damage,target.AimPoint,BradazaDamageKind.Flame,sourceAttack),null))) Ignite(target,source,attackPower,skill,sourceAttack);
        return damaged;
    }

    void Awake(){target=GetComponent<Combatant>();}
    /// <summary>
    /// Subscribes to death and respawn so that either one clears the burn; OnDisable unsubscribes.
    /// </summary>
    void OnEnable(){if(target==null)target=GetComponent<Combatant>();target.Died+=OnDied;target.Respawned+=OnRespawned;}
    void Update(){
        if(target==null||!target.IsAlive||(entSessionR76213>=0&&entSessionR76213!=target.SourceBalanceVersionR76212)){Clear();return;}
        Tick(Time.timeAsDouble);
        if(!clock.HasPendingTicks)Clear();
    }
    void Tick(double now){
        // Loops until every due tick is applied and stops early if a tick kills the target.
        while(target!=null&&target.IsAlive&&clock.TryTick(now,out var damage)){
            var previous=IsApplyingTick;IsApplyingTick=true;
            try{target.ApplyDamage(new DamageInfo(source,damage,target.AimPoint,BradazaDamageKind.Flame,sourceAttackR76212));}finally{IsApplyingTick=previous;}
        }
    }
    public void Clear(){
        Bradaza.Combat.R40.BradazaStatusListR40.Remove(target,"burn");sourceR40=null;
        // Only an ent-session burn releases the target's ent fire.
        if(entSessionR76213>=0&&target!=null&&target.EntFireR76213!=null)target.EntFireR76213.Release();
        entSessionR76213=-1;
        clock.Clear();source=null;sourceAttackR76212=default;
        if(effect!=null)Destroy(effect);effect=null;
    }
    void OnDied(Combatant _,DamageInfo __)=>Clear();void OnRespawned(Combatant _)=>Clear();
    void OnDisable(){if(target!=null){target.Died-=OnDied;target.Respawned-=OnRespawned;}Clear();}
}
}
