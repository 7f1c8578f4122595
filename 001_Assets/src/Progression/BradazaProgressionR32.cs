/*
 * Keeps a local save of gold and per-hero level and experience, with separate files for normal and
 * test mode. The profile component hears progression changes, enemy defeats and player deaths,
 * changes the data through the static rules, and pushes the result back into HeroProgression. It
 * then writes through the store whenever the data is marked dirty. The store writes a header line,
 * a SHA-256 hex line of the JSON body and then the body, through a temp file and File.Replace that
 * keeps a backup. It falls back to the backup on load and blocks writing when files exist but
 * cannot be used. Awake loads the normal profile, but nothing is captured until ActivateHero names
 * an active hero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bradaza.Account;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Enemies;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace Bradaza.Progression
{
    /// <summary>
    /// Saved record for one hero. IsValid requires level 1 to MaximumLevel, experience below
    /// RequiredExperience(level), and exactly zero experience at the maximum level.
    /// </summary>
    [Serializable]
    public sealed class BradazaHeroProgressR32
    {
        public string heroId;
        public int level = 1;
        public int experience;
    }
    /// <summary>
    /// Whole profile as serialized by JsonUtility; format, version and environment must match
    /// exactly or IsValid rejects the file.
    /// </summary>
    [Serializable]
    public sealed class BradazaProfileDataR32
    {
        public const string Format = "Bradaza.LocalProfile.R32";
        public const int Version = 1;
        public string format;
        public int version;
        public string environment;
        public string profileId;
        public string lastHeroId;
        public long gold;
        public List<BradazaHeroProgressR32> heroes;
        /// <summary>
        /// Ids of granted rewards, used to refuse duplicate grants; capped at RewardHistoryLimit by
        /// dropping the oldest entry.
        /// </summary>
        public List<string> recentRewardIds;
        /// <summary>
        /// Profile ids are fresh GUIDs in 32-digit "N" form. The environment string is what IsValid
        /// compares against the mode, so a test-mode profile never validates in normal mode.
        /// </summary>
        public static BradazaProfileDataR32 Create(bool testMode)
        {
            return new BradazaProfileDataR32{format=Format,version=Version,environment=testMode?"local-test":"local-normal",profileId=Guid.NewGuid().ToString("N"),lastHeroId="",heroes=new List<BradazaHeroProgressR32>(),recentRewardIds=new List<string>()};
        }
    }
    public static class BradazaProfileRulesR32
    {
        public const int MaximumLevel=10;
        public const long MaximumGold=1000000000L;
        public const int RewardHistoryLimit=256;
        /// <summary>
        /// Levels below 1 count as 1; level 1 needs 80, level 2 needs 125 and level 9 needs
        /// 80+8*45=440. At MaximumLevel the result is 0.
        /// </summary>
        public static int RequiredExperience(int level)
        {
            return level>=MaximumLevel?0:80+(Math.Max(1,level)-1)*45;
        }
        /// <summary>
        /// Clamps the level, then carries surplus experience into level-ups. For example, level 1
        /// with 250 XP becomes level 2 with 170, then level 3 with 45, and stops because 45 is
        /// below 170. Any experience left at the maximum level is discarded.
        /// </summary>
        public static void NormalizeProgress(ref int level,ref int experience)
        {
            level=Math.Max(1,Math.Min(MaximumLevel,level));
            experience=Math.Max(0,experience);
            while(level<MaximumLevel&&experience>=RequiredExperience(level)){experience-=RequiredExperience(level);level++;}
            if(level==MaximumLevel)experience=0;
        }
        /// <summary>
        /// Sums in long and clamps to int.MaxValue so a huge grant cannot wrap negative. Null
        /// heroes and non-positive amounts are ignored.
        /// </summary>
        public static void AddExperience(BradazaHeroProgressR32 hero,int amount)
        {
            if(hero==null||amount<=0)return;
            long total=(long)hero.experience+amount;
            hero.experience=(int)Math.Min(int.MaxValue,total);
            NormalizeProgress(ref hero.level,ref hero.experience);
        }
        /// <summary>
        /// Takes 3% of the current level's requirement, rounded up. Level 1 gives (240+99)/100=3
        /// and level 2 gives (375+99)/100=4. The amount is capped at current experience, so the
        /// level never drops, and maximum-level heroes lose nothing.
        /// </summary>
        public static int ApplyDeathPenalty(BradazaHeroProgressR32 hero)
        {
            if(hero==null||hero.level>=MaximumLevel)return 0;
            int penalty=Math.Min(hero.experience,(RequiredExperience(hero.level)*3+99)/100);
            hero.experience-=penalty;
            return penalty;
        }
        /// <summary>
        /// Matches ids with ordinal ==. A missing hero is created and appended to data.heroes, so
        /// this call can change the profile. New heroes start at MaximumLevel in test mode and at 1
        /// otherwise. A null profile or a blank id throws ArgumentException.
        /// </summary>
        public static BradazaHeroProgressR32 GetHero(BradazaProfileDataR32 data,string id,bool testMode)
        {
            if(data==null||string.IsNullOrWhiteSpace(id))throw new ArgumentException("Hero id is required.");
            foreach(var item in data.heroes)if(item.heroId==id)return item;
            var progress=new BradazaHeroProgressR32{heroId=id,level=testMode?MaximumLevel:1};
            data.heroes.Add(progress);
            return progress;
        }
        /// <summary>
        /// Refuses blank ids, negative amounts and ids still in the recent history. Gold is clamped
        /// to MaximumGold, then experience is added through the normal level-up path.
        /// </summary>
        public static bool TryGrantReward(BradazaProfileDataR32 data,string heroId,bool testMode,string rewardId,int gold,int experience)
        {
            if(string.IsNullOrWhiteSpace(rewardId)||gold<0||experience<0||data.recentRewardIds.Contains(rewardId))return false;
            var hero=GetHero(data,heroId,testMode);
            data.gold=Math.Min(MaximumGold,data.gold+gold);
            AddExperience(hero,experience);
            data.recentRewardIds.Add(rewardId);
            if(data.recentRewardIds.Count>RewardHistoryLimit)data.recentRewardIds.RemoveAt(0);
            return true;
        }
        /// <summary>
        /// Used both after reading a file and before every save. The hero list is also capped at
        /// RewardHistoryLimit (256). Hero ids must be unique under ordinal comparison and at most
        /// 128 characters. lastHeroId must be empty or name a listed hero, and reward ids must be
        /// non-blank, unique and at most 256 characters.
        /// </summary>
        public static bool IsValid(BradazaProfileDataR32 data,bool testMode)
        {
            if(data==null||data.format!=BradazaProfileDataR32.Format||data.version!=BradazaProfileDataR32.Version||data.environment!=(testMode?"local-test":"local-normal")||string.IsNullOrWhiteSpace(data.profileId)||data.gold<0||data.gold>MaximumGold||data.heroes==null||data.heroes.Count>RewardHistoryLimit||data.recentRewardIds==null||data.recentRewardIds.Count>RewardHistoryLimit)return false;
            var ids=new HashSet<string>(StringComparer.Ordinal);
            foreach(var hero in data.heroes)
            {
                if(hero==null||string.IsNullOrWhiteSpace(hero.heroId)||hero.heroId.Length>128||!ids.Add(hero.heroId)||hero.level<1||hero.level>MaximumLevel||hero.experience<0||(hero.level==MaximumLevel?hero.experience!=0:hero.experience>=RequiredExperience(hero.level)))return false;
            }
            if(!string.IsNullOrEmpty(data.lastHeroId)&&!ids.Contains(data.lastHeroId))return false;
            var rewards=new HashSet<string>(StringComparer.Ordinal);
            foreach(var reward in data.recentRewardIds)
            {
                if(string.IsNullOrWhiteSpace(reward)||reward.Length>256||!rewards.Add(reward))return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Lives on the player object and links HeroProgression, the roster and the Combatant to the
    /// saved profile.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaProfileR32:MonoBehaviour
    {
        HeroProgression progression;
        HeroRosterController roster;
        Combatant actor;
        BradazaProfileDataR32 data;
        BradazaProfileStoreR32 store;
        string activeHeroId;
        string sessionId;
        /// <summary>
        /// Set while saved values are pushed into progression. The Changed event that push raises
        /// reaches CaptureProgress, which must then do nothing.
        /// </summary>
        bool restoring;
        /// <summary>
        /// Marks unsaved changes. It is cleared only when a save succeeds, so Update keeps retrying
        /// and mode switches refuse to proceed.
        /// </summary>
        bool dirty;
        /// <summary>
        /// DeathSequenceR32 of the last player death handled, so a repeated Died event for the same
        /// death is not penalized twice.
        /// </summary>
        int lastPlayerDeath=-1;
        /// <summary>
        /// Reward ids already seen this session. They are prefixed with sessionId, which is new on
        /// every Awake.
        /// </summary>
        readonly HashSet<string> sessionRewards=new HashSet<string>();
        public bool TestMode{get;private set;}
        public bool IsInitialized{get{return initialized;}}
        public event System.Action Changed;
        public long Gold{get{return data==null?0:data.gold;}}
        public string LocalProfileId{get{return data==null?string.Empty:data.profileId;}}
        public string SavedHeroId{get{return data==null?null:data.lastHeroId;}}
        public string SavePath{get{return store==null?null:store.PathName;}}
        public bool CanSave{get{return store!=null&&!store.WriteBlocked;}}
        /// <summary>
        /// True while the store blocks writes or after a failed save has been reported; the flag is
        /// reset by a successful save or a reload.
        /// </summary>
        public bool HasSaveError{get{return store!=null&&store.WriteBlocked||saveErrorReported;}}
        bool initialized;
        bool saveErrorReported;
        /// <summary>
        /// Time.unscaledTime before which Update will not retry a failed save.
        /// </summary>
        float nextSaveRetry;
        public static BradazaProfileR32 Ensure(GameObject owner)
        {
            var existing=owner.GetComponent<BradazaProfileR32>();return existing!=null?existing:owner.AddComponent<BradazaProfileR32>();
        }
        /// <summary>
        /// Loads the normal profile before setting initialized, so OnDisable saves only after data
        /// exists.
        /// </summary>
        void Awake()
        {
            progression=GetComponent<HeroProgression>();roster=GetComponent<HeroRosterController>();actor=GetComponent<Combatant>();sessionId=Guid.NewGuid().ToString("N");LoadMode(false);initialized=true;
        }
        /// <summary>
        /// DefeatedR32 is a static event, so the matching removal in OnDisable is what stops it
        /// holding and calling this component.
        /// </summary>
        void OnEnable()
        {
            if(progression!=null)progression.Changed+=CaptureProgress;
            if(actor!=null)actor.Died+=OnPlayerDied;Combatant.DefeatedR32+=OnDefeated;
        }
        void OnDisable()
        {
            if(progression!=null)progression.Changed-=CaptureProgress;
            if(actor!=null)actor.Died-=OnPlayerDied;Combatant.DefeatedR32-=OnDefeated;if(initialized){CaptureProgress();SaveNow();}
        }
        /// <summary>
        /// Each mode gets its own store and file under persistentDataPath/BradazaR32/Local. The
        /// active hero, session rewards, dirty flag and error flag are all reset, so the caller
        /// must activate a hero again. Any load warning is both logged and shown to the player.
        /// </summary>
        void LoadMode(bool testMode)
        {
            TestMode=testMode;
            store=new BradazaProfileStoreR32(Path.Combine(Application.persistentDataPath,"BradazaR32","Local"),testMode,value=>JsonUtility.ToJson(value,true),json=>JsonUtility.FromJson<BradazaProfileDataR32>(json));
            string warning;data=store.Load(out warning);activeHeroId=null;sessionRewards.Clear();dirty=false;saveErrorReported=false;
            if(!string.IsNullOrEmpty(warning)){Debug.LogWarning("[BRADAZA R32] "+warning+" "+SavePath,this);GameSignals.RaiseMessage(warning);}
        }
        /// <summary>
        /// Returns the roster index whose hero id equals the saved last hero, or -1 if there is no
        /// roster, no saved id or no match.
        /// </summary>
        public int FindSavedHeroIndex()
        {
            if(roster==null||string.IsNullOrEmpty(SavedHeroId))return -1;for(int i=0;i<roster.HeroCount;i++)if(roster.GetHero(i)!=null&&roster.GetHero(i).HeroId==SavedHeroId)return i;return -1;
        }
        /// <summary>
        /// Stores the outgoing hero's progress before the roster changes hero, so it is not
        /// recorded under the next one.
        /// </summary>
        public void BeforeHeroSwitch(){CaptureProgress();SaveNow();}
        /// <summary>
        /// Creates the hero record if needed, copies its saved level and XP into progression, and
        /// saves immediately.
        /// </summary>
        public void ActivateHero(string id)
        {
            if(progression==null||data==null)return;activeHeroId=id;data.lastHeroId=id;RestoreProgress(BradazaProfileRulesR32.GetHero(data,id,TestMode));dirty=true;SaveNow();if(Changed!=null)Changed();
        }
        /// <summary>
        /// Captures first so the snapshot holds the live values. The reward history is not
        /// exported.
        /// </summary>
        public BradazaCloudProfileR33 ExportCloudSnapshotR33()
        {
            CaptureProgress();
            var snapshot=new BradazaCloudProfileR33{gold=data!=null?data.gold:0,lastHeroId=data!=null?data.lastHeroId:string.Empty,localProfileId=data!=null?data.profileId:string.Empty,heroes=new List<BradazaCloudHeroR33>()};
            if(data!=null&&data.heroes!=null)foreach(var hero in data.heroes)snapshot.heroes.Add(new BradazaCloudHeroR33{heroId=hero.heroId,level=hero.level,experience=hero.experience});
            return snapshot;
        }
        /// <summary>
        /// Rejected in test mode or for an invalid snapshot. A new normal-mode profile is built
        /// that keeps the local profile id and reward history but takes gold and heroes from the
        /// snapshot. If a hero is on screen, it becomes the active and last hero, and its progress
        /// is restored into progression.
        /// </summary>
        public bool ApplyCloudSnapshotR33(BradazaCloudProfileR33 snapshot)
        {
            if(TestMode||data==null||!BradazaCloudProfileRulesR33.IsValid(snapshot))return false;
            string profileId=data.profileId;
            var rewards=data.recentRewardIds??new List<string>();
            var replacement=BradazaProfileDataR32.Create(false);replacement.profileId=profileId;replacement.gold=snapshot.gold;replacement.lastHeroId=snapshot.lastHeroId??string.Empty;replacement.recentRewardIds=rewards;
            foreach(var source in snapshot.heroes)replacement.heroes.Add(new BradazaHeroProgressR32{heroId=source.heroId,level=source.level,experience=source.experience});
            data=replacement;
            if(roster!=null&&roster.CurrentHero!=null)
            {
                activeHeroId=roster.CurrentHero.HeroId;var hero=BradazaProfileRulesR32.GetHero(data,activeHeroId,false);data.lastHeroId=activeHeroId;RestoreProgress(hero);
            }
            dirty=true;SaveNow();if(Changed!=null)Changed();return true;
        }
        /// <summary>
        /// The finally clause clears the guard even if the restore throws; otherwise every later
        /// capture would be skipped.
        /// </summary>
        void RestoreProgress(BradazaHeroProgressR32 hero)
        {
            restoring=true;try{progression.RestoreProgressR32(hero.level,hero.experience);}finally{restoring=false;}
        }
        /// <summary>
        /// Copies progression's level and XP into the active hero's record. It does nothing while
        /// restoring, while MatchActiveR7617 is true or with no active hero, and it saves only when
        /// a value changed.
        /// </summary>
        void CaptureProgress()
        {
            if(restoring||data==null||progression==null||progression.MatchActiveR7617||string.IsNullOrEmpty(activeHeroId))return;var hero=BradazaProfileRulesR32.GetHero(data,activeHeroId,TestMode);if(hero.level==progression.Level&&hero.experience==progression.Experience)return;
            hero.level=progression.Level;hero.experience=progression.Experience;dirty=true;SaveNow();
        }
        /// <summary>
        /// Receives every defeat in the game. It pays only when this player's own hit defeats a
        /// hostile combatant outside local practice.
        /// </summary>
        void OnDefeated(Combatant defeated,DamageInfo hit)
        {
            if(defeated==null||defeated==actor||hit.Source==null||string.IsNullOrEmpty(activeHeroId))return;
            if(BradazaLocalPracticeR765.Contains(defeated)||BradazaLocalPracticeR765.Contains(actor))return;
            if(hit.Source.GetComponentInParent<BradazaProfileR32>()!=this||!Combatant.AreEnemiesR29(actor,defeated))return;
            // Including the death sequence lets the same object pay again on a later death, while
            // a repeated event for one death is dropped.
            string rewardId=sessionId+":"+BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(defeated)+":"+defeated.DeathSequenceR32;if(!sessionRewards.Add(rewardId))return;
            // Gold is always 10; experience comes from EnemyReward, or 35 when the enemy has none.
            var reward=defeated.GetComponent<EnemyReward>();int experience=reward!=null?reward.ExperienceRewardR32:35;
            if(!BradazaProfileRulesR32.TryGrantReward(data,activeHeroId,TestMode,rewardId,10,experience))return;
            // Pushes the new totals back into progression so the on-screen level reflects the
            // grant.
            RestoreProgress(BradazaProfileRulesR32.GetHero(data,activeHeroId,TestMode));dirty=true;SaveNow();if(Changed!=null)Changed();GameSignals.RaiseEnemyDefeated();
            // The XP part of the message is left out once the level, read after the grant, has
            // reached 10.
            GameSignals.RaiseMessage((defeated.Stats!=null?defeated.Stats.DisplayName:"Düşman")+" yenildi. +10 altın"+(progression.Level<10?" · +"+experience+" XP":""));
        }
        /// <summary>
        /// Captures the current XP first so the penalty applies to live values, then restores the
        /// reduced values into progression. Test mode takes no penalty.
        /// </summary>
        void OnPlayerDied(Combatant victim,DamageInfo hit)
        {
            if(BradazaLocalPracticeR765.Contains(actor))return;
            if(actor.DeathSequenceR32==lastPlayerDeath||string.IsNullOrEmpty(activeHeroId))return;
            lastPlayerDeath=actor.DeathSequenceR32;CaptureProgress();var hero=BradazaProfileRulesR32.GetHero(data,activeHeroId,TestMode);
            int penalty=TestMode?0:BradazaProfileRulesR32.ApplyDeathPenalty(hero);RestoreProgress(hero);dirty=true;SaveNow();
            if(penalty>0)GameSignals.RaiseMessage("Ölüm cezası: -"+penalty+" XP. Seviye korunur.");
        }
        /// <summary>
        /// When leaving normal mode, it saves first and stops if the save failed, so unsaved normal
        /// progress is never dropped by loading the test file. The hero id is read before the
        /// switch. Whether entering or already in test mode, the current hero is forced to
        /// MaximumLevel with zero XP.
        /// </summary>
        public void EnterTestMode()
        {
            if(roster==null||roster.CurrentHero==null||progression==null||progression.MatchActiveR7617)return;string id=roster.CurrentHero.HeroId;int index=roster.CurrentIndex;
            if(!TestMode){BeforeHeroSwitch();if(dirty)return;LoadMode(true);roster.SwitchTo(index);}
            var hero=BradazaProfileRulesR32.GetHero(data,id,true);hero.level=BradazaProfileRulesR32.MaximumLevel;hero.experience=0;RestoreProgress(hero);dirty=true;SaveNow();if(Changed!=null)Changed();GameSignals.RaiseMessage("TEST PROFİLİ: Seviye 10. Altın ve XP ayrı kaydedilir. F9: normal profile dön.");
        }
        /// <summary>
        /// Uses the same abort-if-unsaved rule, then loads the normal file and switches to the
        /// saved hero, or to the previous index when that hero is not in the roster.
        /// </summary>
        void ReturnToNormal()
        {
            if(!TestMode||roster==null||progression!=null&&progression.MatchActiveR7617)return;int index=roster.CurrentIndex;BeforeHeroSwitch();if(dirty)return;LoadMode(false);int saved=FindSavedHeroIndex();roster.SwitchTo(saved>=0?saved:Math.Max(0,index));if(Changed!=null)Changed();GameSignals.RaiseMessage("Normal profil yüklendi. Altın ve kahraman ilerlemen korundu.");
        }
        void Update()
        {
            if(dirty&&Time.unscaledTime>=nextSaveRetry)SaveNow();
            // The save retry above runs even while the hero selection screen is open; only the F9
            // and F7 hotkeys are suppressed.
            if(HeroSelectionScreen.ActiveScreen!=null||BradazaPointerUtility.InputSuppressed)return;var keyboard=Keyboard.current;if(keyboard==null)return;if(keyboard.f9Key.wasPressedThisFrame)ReturnToNormal();if(keyboard.f7Key.wasPressedThisFrame&&roster!=null)HeroSelectionScreen.Open(roster,-1);
        }
        /// <summary>
        /// Pause, focus loss and quit each flush the current progress, because the process may end
        /// without OnDisable.
        /// </summary>
        void OnApplicationPause(bool paused){if(paused){CaptureProgress();SaveNow();}}
        void OnApplicationFocus(bool focused){if(!focused){CaptureProgress();SaveNow();}}
        void OnApplicationQuit(){CaptureProgress();SaveNow();}
        /// <summary>
        /// Does nothing unless dirty. A failure schedules a retry 5 seconds later and shows the
        /// message only once, until a save succeeds or a mode reload clears the flag.
        /// </summary>
        void SaveNow()
        {
            if(!dirty||store==null||data==null)return;string error;
            if(store.Save(data,out error)){dirty=false;saveErrorReported=false;return;}
            nextSaveRetry=Time.unscaledTime+5;
            if(saveErrorReported)return;
            saveErrorReported=true;Debug.LogWarning("[BRADAZA R32] Kayıt yazılamadı: "+error+" "+SavePath,this);GameSignals.RaiseMessage("İlerleme kaydedilemedi. Kayıt dosyası/klasörü erişimini kontrol et.");
        }
    }
    /// <summary>
    /// Reads and writes one profile file plus a ".bak" backup; the file name depends on the mode.
    /// </summary>
    public sealed class BradazaProfileStoreR32
    {
        const string Header="BRADAZA-R32-LOCAL-1";
        const long MaximumFileBytes=1048576;
        readonly string path;
        readonly bool testMode;
        readonly Func<BradazaProfileDataR32,string> serialize;
        readonly Func<string,BradazaProfileDataR32> deserialize;
        /// <summary>
        /// Set when a file has a different BRADAZA- header, or the same format with a higher
        /// version; it makes Load and Save protect that file.
        /// </summary>
        bool unsupportedFormat;
        public string PathName { get { return path; } }
        public bool WriteBlocked { get; private set; }
        public BradazaProfileStoreR32(string directory,bool testMode,Func<BradazaProfileDataR32,string> serialize,Func<string,BradazaProfileDataR32> deserialize)
        {
            this.testMode=testMode;this.serialize=serialize!=null?serialize:throw new ArgumentNullException("serialize");this.deserialize=deserialize!=null?deserialize:throw new ArgumentNullException("deserialize");
            path=Path.Combine(directory,testMode?"profile.test.r32.save":"profile.normal.r32.save");
        }
        /// <summary>
        /// Tries the main file first. A newer format blocks writes and returns a fresh profile
        /// without touching any file. Next it tries the backup. If neither file existed, a fresh
        /// profile is returned and writing stays allowed; otherwise writes are blocked so
        /// unreadable files are never overwritten.
        /// </summary>
        public BradazaProfileDataR32 Load(out string warning)
        {
            warning=null;WriteBlocked=false;unsupportedFormat=false;bool existed=File.Exists(path)||File.Exists(path+".bak");BradazaProfileDataR32 loaded;
            if(TryRead(path,out loaded))return loaded;
            if(unsupportedFormat){WriteBlocked=true;warning="Daha yeni bir kayıt sürümü bulundu. Dosyalar korundu; bu oturum kaydedilmiyor.";return BradazaProfileDataR32.Create(testMode);}
            if(TryRead(path+".bak",out loaded)){warning="Ana kayıt okunamadı; son sağlam yedek yüklendi.";return loaded;}
            if(!existed)return BradazaProfileDataR32.Create(testMode);
            WriteBlocked=true;warning="Kayıt ve yedeği okunamadı. Dosyalar korundu; bu oturum kaydedilmiyor.";return BradazaProfileDataR32.Create(testMode);
        }
        /// <summary>
        /// Files over 1 MiB are rejected. The text is split at the first two '\n' into header, hash
        /// and body. The hash line must equal Hash(body) exactly, and the deserialized body must
        /// pass IsValid for this store's mode. The listed exceptions turn into false, while any
        /// others propagate.
        /// </summary>
        bool TryRead(string file,out BradazaProfileDataR32 data)
        {
            data=null;
            try
            {
                if(!File.Exists(file)||new FileInfo(file).Length>MaximumFileBytes)return false;
                string text=File.ReadAllText(file,System.Text.Encoding.UTF8);int firstNewline=text.IndexOf('\n');
                int secondNewline=firstNewline<0?-1:text.IndexOf('\n',firstNewline+1);if(firstNewline<0||secondNewline<0)return false;
                if(text.Substring(0,firstNewline)!=Header){if(text.StartsWith("BRADAZA-",StringComparison.Ordinal))unsupportedFormat=true;return false;}
                string body=text.Substring(secondNewline+1);
                if(!string.Equals(text.Substring(firstNewline+1,secondNewline-firstNewline-1),Hash(body),StringComparison.Ordinal))return false;
                data=deserialize(body);if(data!=null&&data.format==BradazaProfileDataR32.Format&&data.version>BradazaProfileDataR32.Version)unsupportedFormat=true;return BradazaProfileRulesR32.IsValid(data,testMode);
            }
            catch(Exception exception)when(exception is IOException||exception is UnauthorizedAccessException||exception is ArgumentException||exception is FormatException||exception is System.Security.SecurityException)
            {data=null;return false;}
        }
        /// <summary>
        /// Refuses when writes are blocked or when the data fails IsValid.
        /// </summary>
        public bool Save(BradazaProfileDataR32 data,out string error)
        {
            error=null;if(WriteBlocked){error="Önceki kayıt korunuyor; yazma kapalı.";return false;}if(!BradazaProfileRulesR32.IsValid(data,testMode)){error="Geçersiz profil kaydedilmedi.";return false;}
            string temp=path+".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));string body=serialize(data);
                // This literal must equal Header, or TryRead will reject every file this method
                // writes.
                byte[] bytes=new System.Text.UTF8Encoding(false).GetBytes("BRADAZA-R32-LOCAL-1\n"+Hash(body)+"\n"+body);
                if(bytes.Length>MaximumFileBytes)throw new IOException("Profil boyutu sınırı aşıldı.");
                // Flush(true) pushes the temp file to disk before it replaces the main file.
                using(FileStream stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
                // The current main file is reread first. A newer format found now aborts the save.
                // If the main file is valid it becomes the backup; otherwise it is replaced
                // without a backup, so a corrupt file never overwrites a good .bak.
                if(File.Exists(path)){bool previous=TryRead(path,out _);if(unsupportedFormat)throw new IOException("Daha yeni kayıt sürümü korunuyor.");File.Replace(temp,path,previous?path+".bak":null);}
                else{File.Move(temp,path);if(!File.Exists(path+".bak"))File.Copy(path,path+".bak");}
                return true;
            }
            catch(Exception exception)when(exception is IOException||exception is UnauthorizedAccessException||exception is ArgumentException||exception is NotSupportedException||exception is System.Security.SecurityException){error=exception.Message;return false;}
            finally{try{if(File.Exists(temp))File.Delete(temp);}catch(IOException){}catch(UnauthorizedAccessException){}}
        }
        /// <summary>
        /// Returns 64 uppercase hex characters, because BitConverter gives "AB-CD" pairs and the
        /// dashes are removed.
        /// </summary>
        static string Hash(string text)
        {
            using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-","");
        }
    }
    [DisallowMultipleComponent]
    public sealed class BradazaGoldHudR32:MonoBehaviour
    {
        /// <summary>
        /// displayed starts at -1, which gold never equals, so the first LateUpdate always writes
        /// the text.
        /// </summary>
        BradazaProfileR32 profile;Text value;long displayed=-1;bool displayedTest;bool displayedSaveError;
        /// <summary>
        /// Works only under a RectTransform HUD. It reuses an existing component, ties it to the
        /// player's profile and creates the label only once. The label is anchored to the top-right
        /// corner, 24 units in and 194 units down.
        /// </summary>
        public static void Ensure(PrototypeHud owner,Combatant player)
        {
            if(owner==null||player==null||!(owner.transform is RectTransform))return;
            var hud=owner.GetComponent<BradazaGoldHudR32>();if(hud==null)hud=owner.gameObject.AddComponent<BradazaGoldHudR32>();hud.profile=BradazaProfileR32.Ensure(player.gameObject);if(hud.value!=null)return;
            var go=new GameObject("R32_GoldValue",typeof(RectTransform),typeof(CanvasRenderer),typeof(Text));go.transform.SetParent(owner.transform,false);var rect=go.GetComponent<RectTransform>();rect.pivot=rect.anchorMax=rect.anchorMin=new Vector2(1,1);rect.anchoredPosition=new Vector2(-24,-194);rect.sizeDelta=new Vector2(230,48);
            hud.value=go.GetComponent<Text>();hud.value.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");hud.value.fontSize=22;hud.value.fontStyle=FontStyle.Bold;hud.value.alignment=TextAnchor.MiddleRight;hud.value.color=new Color(1,.81f,.32f);hud.value.raycastTarget=false;
            var shadow=go.AddComponent<Shadow>();shadow.effectColor=new Color(0,0,0,.9f);shadow.effectDistance=new Vector2(1,-1);
        }
        void LateUpdate()
        {
            // Hidden while the hero selection screen is open. The text is rebuilt only when gold,
            // mode or save-error state changes, and N0 adds thousands separators for the current
            // culture.
            if(profile==null||value==null)return;value.enabled=HeroSelectionScreen.ActiveScreen==null;if(profile.Gold==displayed&&profile.TestMode==displayedTest&&profile.HasSaveError==displayedSaveError)return;displayed=profile.Gold;displayedTest=profile.TestMode;displayedSaveError=profile.HasSaveError;value.text=(displayedTest?"TEST · ALTIN  ":"ALTIN  ")+displayed.ToString("N0")+(displayedSaveError?"\n<size=12><color=#FF8A80>KAYIT HATASI</color></size>":"");
        }
    }
}
