/*
 * Turns game events such as accepted orders, skill casts, hero and creature actions and
 * projectiles into sounds by building an ordered list of clip names, most specific first, and
 * playing the first clip that exists. The static methods build those names from normalized keys
 * and hero families. They hand the names to a single persistent RuntimeAudio component, created
 * before the first scene loads or lazily on first use. That component loads the clips under the
 * BradazaAudioR76228 Resources folder once, throttles repeats with per-key cooldowns in unscaled
 * time, and plays through a pool of 16 AudioSources, replacing the oldest when all are busy.
 */
using System;
using System.Collections.Generic;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Audio.R76228
{
    public static class BradazaAudioR76228
    {
        /// <summary>
        /// Seconds before the same hero can repeat a move or attack voice line; skill lines use 1.5
        /// s instead.
        /// </summary>
        const float CommandVoiceCooldown = 5f;
        static RuntimeAudio audio;
        /// <summary>
        /// Makes HookBridge subscribe only once; without it, each later call to Create would add
        /// duplicate event handlers.
        /// </summary>
        static bool bridgeHooked;

        /// <summary>
        /// Runs before the first scene loads; the Audio property calls it again if the component
        /// has been destroyed, and the null check keeps a second GameObject from being made while
        /// one exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Create()
        {
            HookBridge();
            if(audio != null)return;
            var go=new GameObject("BradazaAudio_R76228"); UnityEngine.Object.DontDestroyOnLoad(go);
            audio=go.AddComponent<RuntimeAudio>();
        }

        static void HookBridge()
        {
            if(bridgeHooked)return;
            bridgeHooked=true;
            BradazaAudioBridgeR76228.MoveOrderAccepted += MoveAccepted;
            BradazaAudioBridgeR76228.AttackOrderAccepted += AttackAccepted;
        }

        /// <summary>
        /// Lazily recreates the component so callers never get null; a destroyed Unity object
        /// compares equal to null here, which triggers recreation.
        /// </summary>
        static RuntimeAudio Audio
        {
            get
            {
                if(audio==null)Create();
                return audio;
            }
        }

        public static void MoveAccepted(GameObject owner)
        {
            var h=owner==null?null:owner.GetComponent<BradazaHeroPlayerR31>();
            // No order voice plays for objects without the hero component or for heroes with
            // ExternalControlR768 set.
            if(h==null || h.ExternalControlR768)return;
            Audio.PlayHeroVoice(h,"move",CommandVoiceCooldown);
        }

        public static void AttackAccepted(GameObject owner)
        {
            var h=owner==null?null:owner.GetComponent<BradazaHeroPlayerR31>();
            if(h==null || h.ExternalControlR768)return;
            Audio.PlayHeroVoice(h,"attack",CommandVoiceCooldown);
        }

        public static void SkillExecuted(BradazaHeroPlayerR31 hero,int slot)
        {
            // Only active skills in a valid slot get a voice line; passive skills, out-of-range
            // slots and empty slots return silently.
            if(hero==null || hero.Card==null || hero.ExternalControlR768 || slot<0 || slot>=hero.Card.skills.Length || hero.Card.skills[slot]==null || hero.Card.skills[slot].passive)return;
            Audio.PlayHeroVoice(hero,"skill",1.5f);
        }

        public static void HeroBasic(BradazaHeroPlayerR31 hero)
        {
            HeroBasicLaunch(hero);
        }

        public static void HeroBasicLaunch(BradazaHeroPlayerR31 hero)
        {
            if(hero==null || hero.Card==null)return;
            var heroKey=KeyPart(hero.Card.id); var family=HeroFamily(hero.Card.id);
            // Names are tried in order: hero launch, hero basic, family launch, family basic, then
            // the generic hero clips; e.g. id "K09" gives key "k09" and family "mage", so
            // sfx_k09_basic_launch is tried first and sfx_hero_basic last.
            Audio.PlayWorld(hero.gameObject,"sfx_"+heroKey+"_basic_launch",hero.transform.position,0.72f,"sfx_"+heroKey+"_basic","sfx_"+family+"_basic_launch","sfx_"+family+"_basic","sfx_hero_basic_launch","sfx_hero_basic");
        }

        public static void HeroBasicImpact(BradazaHeroPlayerR31 hero,Vector3 point)
        {
            if(hero==null || hero.Card==null)return;
            var heroKey=KeyPart(hero.Card.id); var family=HeroFamily(hero.Card.id);
            Audio.PlayWorld(hero.gameObject,"sfx_"+heroKey+"_basic_impact",point,0.82f,"sfx_"+family+"_basic_impact","sfx_hero_basic_impact","sfx_basic_impact");
        }

        public static void HeroSkillCast(BradazaHeroPlayerR31 hero,int slot)
        {
            if(hero==null || hero.Card==null || slot<0 || slot>=hero.Card.skills.Length || hero.Card.skills[slot]==null)return;
            var heroKey=KeyPart(hero.Card.id); var family=HeroFamily(hero.Card.id);
            // Slots are zero-based but clip names are one-based, so slot 0 looks up
            // sfx_<hero>_skill_1.
            var n=(slot+1).ToString();
            Audio.PlayWorld(hero.gameObject,"sfx_"+heroKey+"_skill_"+n,hero.transform.position,0.82f,
                "sfx_"+heroKey+"_skill","sfx_"+family+"_skill_"+n,"sfx_"+family+"_skill","sfx_hero_skill_"+n,"sfx_hero_skill");
        }

        public static void Creature(GameObject owner,string creature,string action,Vector3 point,float volume=0.9f)
        {
            PlayEvent(owner,creature,action,point,volume);
        }

        /// <summary>Project-wide semantic event API. Event ids map to sfx_{subject}_{action}.</summary>
        public static void PlayEvent(GameObject owner,string subject,string action,Vector3 point,float volume=0.9f)
        {
            var source=KeyPart(subject); var verb=KeyPart(action);
            // A blank subject or action yields no key, so nothing plays.
            if(source.Length==0||verb.Length==0)return;
            Audio.PlayWorld(owner,"sfx_"+source+"_"+verb,point,volume,"sfx_creature_"+verb,"sfx_"+verb);
        }
        /// <summary>
        /// Each wrapper fixes the action and a default volume, and its trailing arguments are
        /// aliases tried before the generic clips; e.g. Damage on subject "Cave Troll" tries
        /// sfx_cave_troll_damage, sfx_cave_troll_hit, sfx_creature_damage, then sfx_damage.
        /// </summary>
        public static void Selection(GameObject owner,string subject,Vector3 point,float volume=0.8f){PlayNamedEvent(owner,subject,"selection",point,volume,"select");}
        public static void Damage(GameObject owner,string subject,Vector3 point,float volume=0.78f){PlayNamedEvent(owner,subject,"damage",point,volume,"hit");}
        public static void Death(GameObject owner,string subject,Vector3 point,float volume=0.9f){PlayNamedEvent(owner,subject,"death",point,volume);}
        public static void Respawn(GameObject owner,string subject,Vector3 point,float volume=0.86f){PlayNamedEvent(owner,subject,"respawn",point,volume,"spawn");}
        public static void Mount(GameObject owner,string subject,Vector3 point,float volume=0.82f){PlayNamedEvent(owner,subject,"mount",point,volume);}
        public static void Flight(GameObject owner,string subject,Vector3 point,float volume=0.76f){PlayNamedEvent(owner,subject,"flight",point,volume,"wing");}
        public static void Landing(GameObject owner,string subject,Vector3 point,float volume=0.9f){PlayNamedEvent(owner,subject,"landing",point,volume,"land");}
        public static void Poison(GameObject owner,string subject,Vector3 point,float volume=0.82f){PlayNamedEvent(owner,subject,"poison",point,volume,"venom");}
        public static void Web(GameObject owner,string subject,Vector3 point,float volume=0.82f){PlayNamedEvent(owner,subject,"web",point,volume);}
        public static void Tunnel(GameObject owner,string subject,Vector3 point,float volume=0.86f){PlayNamedEvent(owner,subject,"tunnel",point,volume,"burrow");}
        public static void Lightning(GameObject owner,string subject,Vector3 point,float volume=0.9f){PlayNamedEvent(owner,subject,"lightning",point,volume,"electric");}
        public static void Fire(GameObject owner,string subject,Vector3 point,float volume=0.9f){PlayNamedEvent(owner,subject,"fire",point,volume,"flame");}
        /// <summary>
        /// For a null hero, Vector3.zero is only there so the argument can be evaluated;
        /// PlayHeroEvent then returns without playing.
        /// </summary>
        public static void HeroSelected(BradazaHeroPlayerR31 hero){PlayHeroEvent(hero,"selection",hero==null?Vector3.zero:hero.transform.position,0.8f);}
        public static void HeroDamaged(BradazaHeroPlayerR31 hero,Vector3 point){PlayHeroEvent(hero,"damage",point,0.78f,"hit");}
        public static void HeroDied(BradazaHeroPlayerR31 hero){PlayHeroEvent(hero,"death",hero==null?Vector3.zero:hero.transform.position,0.9f);}
        public static void HeroRespawned(BradazaHeroPlayerR31 hero){PlayHeroEvent(hero,"respawn",hero==null?Vector3.zero:hero.transform.position,0.86f,"spawn");}
        /// <summary>
        /// The family string is used as passed, without KeyPart normalization; an empty family
        /// becomes "projectile", so the primary name and the fallback name are the same.
        /// </summary>
        public static void ProjectileLaunch(GameObject owner,string family,Vector3 point){var key=string.IsNullOrEmpty(family)?"projectile":family;Audio.PlayWorld(owner,"sfx_"+key+"_launch",point,0.8f,"sfx_projectile_launch");}
        public static void ProjectileImpact(GameObject owner,string family,Vector3 point){var key=string.IsNullOrEmpty(family)?"projectile":family;Audio.PlayWorld(owner,"sfx_"+key+"_impact",point,0.9f,"sfx_projectile_impact");}
        static void PlayNamedEvent(GameObject owner,string subject,string action,Vector3 point,float volume,params string[] actionAliases)
        {
            var source=KeyPart(subject); var verb=KeyPart(action);
            if(source.Length==0 || verb.Length==0)return;
            var names=new List<string>();
            // Aliases are added in the order given and skipped if they normalize to empty, so they
            // rank after the subject's own action clip and before the generic creature and plain
            // action clips.
            if(actionAliases!=null)foreach(var alias in actionAliases){var cleanAlias=KeyPart(alias);if(cleanAlias.Length>0)names.Add("sfx_"+source+"_"+cleanAlias);}
            names.Add("sfx_creature_"+verb); names.Add("sfx_"+verb);
            Audio.PlayWorld(owner,"sfx_"+source+"_"+verb,point,volume,names.ToArray());
        }
        static void PlayHeroEvent(BradazaHeroPlayerR31 hero,string action,Vector3 point,float volume,params string[] actionAliases)
        {
            if(hero==null || hero.Card==null)return;
            var heroKey=KeyPart(hero.Card.id); var family=HeroFamily(hero.Card.id); var verb=KeyPart(action);
            if(heroKey.Length==0||verb.Length==0)return;
            var names=new List<string>();
            if(actionAliases!=null)foreach(var alias in actionAliases){var cleanAlias=KeyPart(alias);if(cleanAlias.Length>0)names.Add("sfx_"+heroKey+"_"+cleanAlias);}
            // The hero order is hero-specific aliases, then family, then generic hero, then the
            // plain action; e.g. a HeroDamaged call for a dragon tries sfx_<id>_damage,
            // sfx_<id>_hit, sfx_dragon_damage, sfx_hero_damage, sfx_damage.
            names.Add("sfx_"+family+"_"+verb); names.Add("sfx_hero_"+verb); names.Add("sfx_"+verb);
            Audio.PlayWorld(hero.gameObject,"sfx_"+heroKey+"_"+verb,point,volume,names.ToArray());
        }

        static string KeyPart(string value)
        {
            // Example: " Dark-Rider " becomes "dark_rider"; null or whitespace becomes empty,
            // which PlayEvent, PlayNamedEvent and PlayHeroEvent treat as no event.
            if(string.IsNullOrWhiteSpace(value))return string.Empty;
            return value.Trim().ToLowerInvariant().Replace(' ','_').Replace('-','_');
        }

        /// <summary>
        /// Checks run in order, so any id containing DRAGON maps to dragon before the exact lists
        /// are consulted; the K lists compare case-sensitively, the others ignore case, and every
        /// other id is melee.
        /// </summary>
        static string HeroFamily(string id)
        {
            if(string.IsNullOrEmpty(id))return "hero";
            if(id.IndexOf("DRAGON",StringComparison.OrdinalIgnoreCase)>=0)return "dragon";
            if(id.Equals("SHELOB",StringComparison.OrdinalIgnoreCase))return "spider";
            if(id=="K30"||id=="K22"||id=="K23")return "ranged";
            if(id=="K09"||id=="K10"||id=="K11")return "mage";
            return "melee";
        }

        sealed class RuntimeAudio : MonoBehaviour
        {
            /// <summary>
            /// startedAt holds the unscaled time of the slot's last Play and is used to choose
            /// which source to take over when every source is busy.
            /// </summary>
            sealed class Slot { public AudioSource source; public float startedAt; }
            readonly List<Slot> pool=new List<Slot>(16);
            /// <summary>
            /// Case-insensitive, so lowercase generated keys match asset names in any case.
            /// </summary>
            readonly Dictionary<string,AudioClip> clips=new Dictionary<string,AudioClip>(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string,float> cooldowns=new Dictionary<string,float>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Event keys already warned about, so each missing event is logged at most once.
            /// </summary>
            readonly HashSet<string> missing=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool loaded;
            /// <summary>
            /// Read from PlayerPrefs on every play and clamped to 0..1, so settings changes apply
            /// to the next sound.
            /// </summary>
            float HeroVolume {get{return Mathf.Clamp01(PlayerPrefs.GetFloat("Bradaza.Audio.HeroVolume",0.9f));}}
            float CombatVolume {get{return Mathf.Clamp01(PlayerPrefs.GetFloat("Bradaza.Audio.CombatVolume",0.82f));}}
            float AmbienceVolume {get{return Mathf.Clamp01(PlayerPrefs.GetFloat("Bradaza.Audio.AmbienceVolume",0.75f));}}
            void Awake()
            {
                DontDestroyOnLoad(gameObject);
                for(int i=0;i<16;i++)AddSlot(i);
            }
            void AddSlot(int index)
            {
                var go=new GameObject("Audio_"+index); go.transform.SetParent(transform,false);
                var source=go.AddComponent<AudioSource>(); source.playOnAwake=false; source.dopplerLevel=0f;
                // Rolloff applies only to sounds played with spatialBlend 1, which are the world
                // sounds; voices play as 2D.
                source.rolloffMode=AudioRolloffMode.Logarithmic; source.minDistance=2.2f; source.maxDistance=36f;
                pool.Add(new Slot{source=source});
            }
            AudioClip Resolve(string eventKey,params string[] names)
            {
                // The first call loads the whole folder and preloads its audio data; clips with
                // the same name overwrite one another, and the last one loaded wins.
                if(!loaded){loaded=true;foreach(var clip in Resources.LoadAll<AudioClip>("BradazaAudioR76228"))if(clip!=null && !string.IsNullOrEmpty(clip.name)){clip.LoadAudioData();clips[clip.name]=clip;}}
                foreach(var name in names)if(!string.IsNullOrEmpty(name) && clips.TryGetValue(name,out var clip) && clip!=null)return clip;
                var missingKey=string.IsNullOrEmpty(eventKey)?"unknown":eventKey;
                // The warning appears only when the WarnMissing pref is nonzero, and it lists
                // every name that was tried.
                if(PlayerPrefs.GetInt("Bradaza.Audio.WarnMissing",0)!=0 && missing.Add(missingKey))Debug.LogWarning("[BradazaAudioR76228] Missing audio event '"+missingKey+"'. Tried Resources/BradazaAudioR76228 keys: "+string.Join(", ",names));
                return null;
            }
            /// <summary>
            /// Takes the cooldown only when the key is free; a blocked call does not extend it.
            /// Example: a 5 s cooldown taken at t=10 blocks calls until t=15, and a negative
            /// cooldown counts as 0.
            /// </summary>
            bool Ready(string key,float cooldown)
            {
                if(string.IsNullOrEmpty(key))return false;
                float until;
                if(cooldowns.TryGetValue(key,out until) && Time.unscaledTime<until)return false;
                cooldowns[key]=Time.unscaledTime+Mathf.Max(0f,cooldown);
                return true;
            }
            public void PlayHeroVoice(BradazaHeroPlayerR31 hero,string intent,float cooldown)
            {
                var id=hero!=null && hero.Card!=null?hero.Card.id:null;
                if(string.IsNullOrEmpty(id))return;
                var verb=KeyPart(intent);
                var specificKey="voice_"+KeyPart(id)+"_"+verb;
                var clip=Resolve(specificKey,specificKey,"voice_hero_"+verb);
                // The cooldown is per hero entity and verb, and it is checked after a clip is
                // found, so a missing clip does not use up the window.
                if(clip==null || !Ready("voice:"+hero.GetEntityId()+":"+verb,cooldown))return;
                Play(clip,hero.transform.position,HeroVolume,0f);
            }
            public void PlayWorld(GameObject owner,string primary,Vector3 point,float volume,params string[] fallback)
            {
                // The primary name goes first, so it wins over every fallback.
                var names=new string[(fallback!=null?fallback.Length:0)+1]; names[0]=primary;
                if(fallback!=null)Array.Copy(fallback,0,names,1,fallback.Length);
                var clip=Resolve(primary,names);
                if(clip==null)return;
                var owner_key=owner==null?"0":owner.GetEntityId().ToString();
                // A 45 ms throttle per owner and primary name keeps the same sound from stacking
                // on itself; every null owner shares the key "0".
                if(!Ready("world:"+owner_key+":"+primary,0.045f))return;
                // Example: a default Damage volume of 0.78 times the default combat volume of 0.82
                // gives about 0.64.
                Play(clip,point,Mathf.Clamp01(volume)*CombatVolume,1f);
            }
            void Play(AudioClip clip,Vector3 point,float volume,float spatialBlend)
            {
                if(clip==null || volume<=0.001f)return;
                Slot slot=null;
                // Uses the first idle source; if none is idle, takes the one started earliest and
                // cuts it off.
                foreach(var s in pool)if(!s.source.isPlaying){slot=s;break;}
                if(slot==null)
                {
                    slot=pool[0];
                    foreach(var s in pool)if(s.startedAt<slot.startedAt)slot=s;
                }
                slot.source.Stop();
                slot.source.clip=clip;
                slot.source.transform.position=point;
                slot.source.volume=volume;
                slot.source.spatialBlend=spatialBlend;
                // Pitch is reset because slots are reused between clips.
                slot.source.pitch=1f;
                slot.startedAt=Time.unscaledTime;
                slot.source.Play();
            }
        }
    }
}
