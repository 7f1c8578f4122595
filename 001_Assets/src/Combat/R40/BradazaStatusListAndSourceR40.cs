/*
 * Keeps a per-combatant list of status entries, each keyed by a string and holding an expiry time,
 * an optional liveness check and the icon and title of whatever source was current when the entry
 * was added. BradazaStatusSourceR40 holds that current source in a thread-static field. Apply or
 * Use sets it for the length of a call, and Timed reads it when it writes an entry. Put overwrites
 * an entry with the same key in place. Update drops entries that have expired or whose check
 * fails, and clears the whole list once the owner is missing or dead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Combat.R40
{
    public sealed class BradazaStatusListR40 : MonoBehaviour
    {
        public sealed class Entry{public string key,kind,title,source,detail,iconKey;public Sprite icon;public float end; public Func<bool> alive;public bool maintainedR76221;}
        readonly List<Entry> entries=new List<Entry>();private Combatant actor;public IList<Entry> Entries=>entries;
        /// <summary>
        /// Reuses the component that is already on the combatant and adds one only when there is
        /// none, so callers that go through this method share a single list per combatant.
        /// </summary>
        public static BradazaStatusListR40 Ensure(Combatant target){BradazaStatusListR40 l=target.GetComponent<BradazaStatusListR40>();return l!=null?l:target.gameObject.AddComponent<BradazaStatusListR40>();}
        void Awake(){actor=GetComponent<Combatant>();}
        /// <summary>
        /// Entries are keyed "status:"+kind, so reapplying a kind replaces its end time rather than
        /// adding a second entry. An amount of 0.35 shows as "%35", and values above 1 are clamped
        /// to 100. The check reads the target flag that matches the kind, so the entry disappears
        /// as soon as that condition clears, even before end. Unknown kinds use the kind as their
        /// title and a check that always passes.
        /// </summary>
        public static void Timed(Combatant target,string kind,float end,float amount=0){if(target==null||!target.IsAlive||end<=Time.time)return;string title=kind=="root"?"Kilitlendin":kind=="freeze"?"Dondun":kind=="stun"?"Sersemledin":kind=="fear"?"Korku":kind=="slow"?"Yavaşladın":kind=="weak"?"Saldırın azaldı":kind;string detail=amount>0?"%"+(Mathf.Clamp01(amount)*100f).ToString("0"):null;Ensure(target).Put("status:"+kind,kind,title,detail,end,()=>kind=="root"?target.IsRooted:kind=="freeze"?target.IsFrozen:kind=="stun"?target.IsStunned:kind=="fear"?target.IsFrightened:kind=="slow"?target.IsSlowed:kind=="weak"?target.IsWeakened:true,BradazaStatusSourceR40.Current);}
        public void Put(string key,string kind,string title,string detail,float end,Func<bool> alive,BradazaStatusSourceR40.Info source){Put(key,kind,title,detail,end,alive,source,false);}
        /// <summary>
        /// An end of NaN or one already reached removes the key instead of storing it. A null
        /// source clears the icon, source and iconKey left by an earlier Put.
        /// </summary>
        public void Put(string key,string kind,string title,string detail,float end,Func<bool> alive,BradazaStatusSourceR40.Info source,bool maintained){if(string.IsNullOrEmpty(key))return;if(float.IsNaN(end)||end<=Time.time){entries.RemoveAll(x=>x.key==key);return;}Entry e=entries.Find(x=>x.key==key);if(e==null){e=new Entry{key=key};entries.Add(e);}e.kind=kind;e.title=title;e.detail=detail;e.end=end;e.alive=alive;e.maintainedR76221=maintained;e.icon=source!=null?source.icon:null;e.source=source!=null?source.title:null;e.iconKey=source!=null?source.command:null;}
        public static void Remove(Combatant target,string key){if(target!=null){BradazaStatusListR40 l=target.GetComponent<BradazaStatusListR40>();if(l!=null)l.entries.RemoveAll(e=>e.key==key);}}
        public static void Clear(Combatant target){if(target!=null){BradazaStatusListR40 l=target.GetComponent<BradazaStatusListR40>();if(l!=null)l.entries.Clear();}}
        /// <summary>
        /// NaN ends are treated as expired, and an entry expires on the frame where Time.time
        /// reaches end.
        /// </summary>
        void Update(){if(actor==null||!actor.IsAlive){entries.Clear();return;}entries.RemoveAll(e=>float.IsNaN(e.end)||Time.time>=e.end||(e.alive!=null&&!e.alive()));}
    }

    public static class BradazaStatusSourceR40
    {
        public sealed class Info{public Sprite icon; public string title;public string command;}
        /// <summary>
        /// Each thread sees its own value, and that value is null until a scope sets it.
        /// </summary>
        [ThreadStatic]private static Info current;
        public static Info Current=>current;
        public static IDisposable Use(Info info){return new Scope(info);}
        public static IDisposable Use(Sprite icon,string title,string command=null)=>new Scope(new Info{icon=icon,title=title,command=command});
        /// <summary>
        /// A missing controller or an out-of-range slot gives a null icon and falls back to the
        /// object's name as the title. The command is left null in every case.
        /// </summary>
        public static Info Ability(GameObject source,int slot)
        {
            AbilityController c = source!=null?source.GetComponent<AbilityController>():null;
            AbilityDefinition[] defs = c != null ? c.Abilities : null;
            AbilityDefinition d = defs != null && slot>=0 && slot<defs.Length ? defs[slot] : null;
            return new Info{icon=d!=null?d.Icon:null,title=d!=null?d.DisplayName:(source!=null?source.name:null)};
        }
        public static void Apply(GameObject source,int slot,Action action){using(Use(Ability(source,slot))){action();}}
        /// <summary>
        /// Dispose restores the value that was current when the scope was created, so nested scopes
        /// unwind correctly only when they are disposed innermost first, which a using block
        /// ensures.
        /// </summary>
        private sealed class Scope:IDisposable{private readonly Info previous;public Scope(Info value){previous=current;current=value;}public void Dispose(){current=previous;}}
    }
}
