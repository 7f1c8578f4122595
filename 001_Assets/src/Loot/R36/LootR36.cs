/*
 * Defines the serialisable loot data model and the helpers around it. This covers drop-rate
 * settings, items, match members and encounters, chests and their per-item entries with player
 * choices, logs, and the persisted state with inventory, equipment and tickets. A fixed skill
 * catalog feeds item descriptions and icon keys. A per-key cooldown clock tracks when each skill
 * is ready again. LootStoreR36 owns one LootStateR36 behind a lock file and hands callers
 * encode/decode round-trip copies. It validates each changed state before writing it atomically
 * and adopting it. BradazaLootArtR39 caches icon sprites, and LootDropProfilesR72 validates
 * per-monster drop tables against the item catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Bradaza.Loot.R36
{
/// <summary>
/// Percent fields are whole numbers in 0–100, with separate settings for normal and boss chests.
/// normalLegendaryPercent has no initializer and so starts at 0.
/// </summary>
[Serializable] public sealed class LootDropRatesR401
{
    public int normalChestPercent = 35;
    public int normalItemCount = 1;
    public int normalRarePercent = 15;
    public int normalLegendaryPercent;
    public int bossChestPercent = 100;
    public int bossItemCount = 2;
    public int bossRarePercent = 35;
    public int bossLegendaryPercent = 5;
    public List<LootItemWeightR401> itemWeights = new List<LootItemWeightR401>();
    /// <summary>
    /// Throws on the first broken rule. Each percent must be 0–100, rare plus legendary must not
    /// exceed 100 (boss defaults 35 + 5 = 40 pass), and item counts must be 1–4. Weight ids must be
    /// non-empty and unique by case-sensitive comparison, with weights in 0–10000. An empty weight
    /// list is accepted, but a null list is not.
    /// </summary>
    public void Validate()
    {
        Percent(normalChestPercent, "Normal kutu");
        Percent(bossChestPercent, "Boss kutu");
        Percent(normalRarePercent, "Normal nadir");
        Percent(normalLegendaryPercent, "Normal efsane");
        Percent(bossRarePercent, "Boss nadir");
        Percent(bossLegendaryPercent, "Boss efsane");
        if (normalRarePercent + normalLegendaryPercent > 100 || bossRarePercent + bossLegendaryPercent > 100)
            throw new ArgumentOutOfRangeException("rarity", "Nadir ve efsane toplamı %100'ü geçemez.");
        if (normalItemCount < 1 || normalItemCount > 4 || bossItemCount < 1 || bossItemCount > 4)
            throw new ArgumentOutOfRangeException("itemCount", "Kutu başına eşya 1–4 olmalı.");
        if (itemWeights == null)
            throw new ArgumentException("Eşya ağırlık listesi boş/null olamaz.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (LootItemWeightR401 w in itemWeights)
            if (w == null || string.IsNullOrEmpty(w.id) || !seen.Add(w.id) || w.weight < 0 || w.weight > 10000)
                throw new ArgumentException("Geçersiz/tekrar eden eşya ID'si veya ağırlığı. Aralık 0–10000.");
    }
    /// <summary>
    /// The name is passed as the exception's parameter name, so the message identifies which
    /// setting failed.
    /// </summary>
    static void Percent(int value, string name)
    {
        if (value < 0 || value > 100)
            throw new ArgumentOutOfRangeException(name, "Yüzde 0–100 olmalı.");
    }
    /// <summary>
    /// Returns the first matching entry's weight. An id with no entry, or a null list, gets 100,
    /// unlike LootDropProfileR72.WeightFor, which falls back to 0.
    /// </summary>
    public int WeightFor(string id)
    {
        if (itemWeights != null)
            foreach (LootItemWeightR401 e in itemWeights) if (e != null && e.id == id) return e.weight;
        return 100;
    }
    /// <summary>
    /// Validating first guarantees a non-null list without null entries before the loop reads it.
    /// MemberwiseClone copies the int fields. The list and its entries are then rebuilt, so editing
    /// the copy's weights leaves this instance unchanged.
    /// </summary>
    public LootDropRatesR401 Copy()
    {
        Validate();
        var copy = (LootDropRatesR401)MemberwiseClone();
        copy.itemWeights = new List<LootItemWeightR401>();
        foreach (LootItemWeightR401 w in itemWeights)
            copy.itemWeights.Add(new LootItemWeightR401 { id = w.id, weight = w.weight });
        return copy;
    }
}
[Serializable] public sealed class LootItemR36
{
    public string id;
    public string name;
    public string slot;
    public string rarity;
    public string role;
    public float attack;
    public float armor;
    public float health;
    public float speedPercent;
    /// <summary>
    /// A skill item yields its catalog text plus the cooldown. Any other item lists only its
    /// positive stats, joined by the separator. For example, attack 12, armor 0 and health 50 give
    /// "+12 ATK  ·  +50 can". An item with no positive stats and no caster role yields an empty
    /// string. Floats are formatted with the current culture.
    /// </summary>
    public string Description()
    {
        var skill = LootSkillCatalogR39.Find(id);
        // Both conditions must hold: an id found in the catalog but with another slot falls
        // through to the stat list.
        if (slot == "skill" && skill != null)
            return skill.description + " Bekleme: " + skill.cooldown + " sn.";
        var parts = new List<string>();
        if (attack > 0) parts.Add("+" + attack + " ATK");
        if (armor > 0) parts.Add("+" + armor + " zırh");
        if (health > 0) parts.Add("+" + health + " can");
        if (speedPercent > 0) parts.Add("+%" + speedPercent + " hareket");
        if (role == "caster") parts.Add("Yalnız büyücüler");
        return string.Join("  ·  ", parts.ToArray());
    }
}
[Serializable] public sealed class LootMemberR36
{
    public string playerId;
    public string accountId;
    public string displayName;
    public string heroId;
    public string role;
    public bool loadoutOpen;
}
[Serializable] public sealed class LootContributionR36
{
    public string playerId;
    public double damage;
    public double healing;
    public double protection;
    public double controlSeconds;
    public int revives;
    public long lastAction;
    public long diedAt;
}
[Serializable] public sealed class LootEncounterR36
{
    public string id;
    public string monsterName;
    public string monsterId;
    public double maxHealth;
    public bool boss;
    public bool defeated;
    public float x, y, z;
    public long createdAt;
    public List<LootContributionR36> contributions = new List<LootContributionR36>();
    public List<string> eventIds = new List<string>();
}
[Serializable] public sealed class LootChoiceR36
{
    public string playerId;
    public string choice;
    public int roll;
}
[Serializable] public sealed class LootEntryR36
{
    public string id;
    public LootItemR36 item;
    public bool resolved;
    public bool tieBreak;
    public string winnerId;
    public List<string> eligible = new List<string>();
    public List<LootChoiceR36> choices = new List<LootChoiceR36>();
}
[Serializable] public sealed class LootChestR36
{
    public string id;
    public string encounterId;
    public string source;
    public long createdAt;
    public long openedAt;
    public long deadline;
    public float x, y, z;
    public List<LootEntryR36> entries = new List<LootEntryR36>();
}
[Serializable] public sealed class LootLogR36
{
    public long sequence;
    public long at;
    public string kind;
    public string text;
    public string lootId;
}
[Serializable] public sealed class LootMatchR36
{
    public string id;
    public long createdAt;
    public List<LootMemberR36> members = new List<LootMemberR36>();
    public List<LootEncounterR36> encounters = new List<LootEncounterR36>();
    public List<LootChestR36> chests = new List<LootChestR36>();
    public List<LootLogR36> log = new List<LootLogR36>();
    public long nextLog = 1;
}
[Serializable] public sealed class LootOwnedR36
{
    public string instanceId;
    public string accountId;
    public LootItemR36 item;
}
[Serializable] public sealed class LootEquippedR36
{
    public string accountId;
    public string heroId;
    public string slot;
    public string instanceId;
}
[Serializable] public sealed class LootTicketR36
{
    public string hash;
    public string matchId;
    public string playerId;
    public long expires;
}
[Serializable] public sealed class LootStateR36
{
    /// <summary>
    /// New states start at schema 36. Loaded states keep whatever value the decoder produced.
    /// </summary>
    public int schema = 36;
    public List<LootMatchR36> matches = new List<LootMatchR36>();
    public List<LootOwnedR36> inventory = new List<LootOwnedR36>();
    public List<LootEquippedR36> equipment = new List<LootEquippedR36>();
    public List<LootTicketR36> tickets = new List<LootTicketR36>();
}
[Serializable] public sealed class LootPublicMemberR36
{
    public string playerId;
    public string displayName;
    public string heroId;
    public string role;
}
[Serializable] public sealed class LootViewR36
{
    public bool ok = true;
    public bool canChangeLoadout;
    public string message;
    public string matchId;
    public string selfId;
    public long serverTime;
    public List<LootPublicMemberR36> members = new List<LootPublicMemberR36>();
    public List<LootChestR36> chests = new List<LootChestR36>();
    public List<LootLogR36> log = new List<LootLogR36>();
    public List<LootOwnedR36> inventory = new List<LootOwnedR36>();
    public List<LootEquippedR36> equipment = new List<LootEquippedR36>();
}
public sealed class LootRuleExceptionR36 : Exception {
    public LootRuleExceptionR36(string message) : base(message)
    { }
}

public sealed class LootSkillSpecR39
{
    public string id, title, rarity, icon, description;
    public float cooldown, duration, range;
    /// <summary>
    /// Builds an item with slot "skill", role "any" and zero stats, so its Description comes
    /// entirely from the catalog entry.
    /// </summary>
    public LootItemR36 Item()
    { return new LootItemR36 { id = id, name = title, slot = "skill", rarity = rarity, role = "any" }; }
}

public static class LootSkillCatalogR39
{
    static LootSkillSpecR39 Skill(string id, string title, string rarity, string icon,
        float cooldown, float duration, float range, string description)
    {
        return new LootSkillSpecR39 {
            id = id, title = title, rarity = rarity, icon = icon,
            cooldown = cooldown, duration = duration, range = range, description = description };
    }
    /// <summary>
    /// Cooldown values appear as seconds in item descriptions. Duration and range are 0 where a
    /// skill has no lasting effect or no target distance.
    /// </summary>
    public static readonly LootSkillSpecR39[] Skills = new[] {
        Skill("skill_haste", "Rüzgâr Adımı", "common", "haste", 20, 5, 0,
            "5 sn boyunca +%20 hareket hızı."),
        Skill("skill_heal", "Yaşam Kıvılcımı", "rare", "heal", 35, 0, 0,
            "Azami canının %25'ini iyileştirir."),
        Skill("skill_guard", "Demir Deri", "rare", "guard", 35, 8, 0,
            "8 sn boyunca +%30 zırh."),
        Skill("skill_stealth", "Gölge Örtüsü", "legendary", "stealth", 45, 6, 0,
            "6 sn gizlenme. Hasar vermek, almak veya başka yetenek kullanmak bozar."),
        Skill("skill_blink", "Geçit Adımı", "legendary", "blink", 30, 0, 12,
            "Seçtiğin boş zemine ışınlanır. Menzil 12 m; duvar ve uçurumdan geçmez."),
        Skill("skill_summon", "Köz Muhafızı", "legendary", "summon", 90, 30, 8,
            "30 sn muhafız çağırır. Canı senin azami canının %60'ı, ATK'sı %50'si. Hedefini izler; G: konuma git, H: geri çağır.")
    };

    /// <summary>
    /// Linear search that returns the first spec with an equal id, or null when none matches,
    /// including for a null id.
    /// </summary>
    public static LootSkillSpecR39 Find(string id)
    {
        return Array.Find(Skills, s => s.id == id);
    }
}

/// <summary>
/// Stores, per key, the time at which the key becomes usable again. It has no clock of its own:
/// every method takes the caller's current time.
/// </summary>
public sealed class LootSkillClockR39
{
    readonly Dictionary<string, float> ready = new Dictionary<string, float>();
    /// <summary>
    /// Returns 0 for an empty key, a non-finite time or an unknown key, and never goes negative.
    /// Ready at 30 with now 22 gives 8.
    /// </summary>
    public float Remaining(string key, float now)
    {
        float until;
        return string.IsNullOrEmpty(key) || !Finite(now) || !ready.TryGetValue(key, out until)
            ? 0f : Math.Max(0f, until - now);
    }
    /// <summary>
    /// Succeeds only when the key is ready, then sets ready-at to now + cooldown. At now 10 with
    /// cooldown 20, ready-at becomes 30, and a Commit at 25 returns false. A zero cooldown is
    /// allowed and leaves the key ready immediately. An overflowing sum is rejected so no infinite
    /// time is stored.
    /// </summary>
    public bool Commit(string key, float now, float cooldown)
    {
        if (string.IsNullOrEmpty(key) || float.IsNaN(now) || float.IsInfinity(now)
            || cooldown < 0f || float.IsNaN(cooldown) || float.IsInfinity(cooldown)
            || float.IsInfinity(now + cooldown) || Remaining(key, now) > 0f)
            return false;
        ready[key] = now + cooldown;
        return true;
    }
    /// <summary>
    /// Extends but never shortens: with 8 s remaining, a 5 s delay keeps ready-at at now + 8, while
    /// a 12 s delay moves it to now + 12. An unknown key gets a new entry.
    /// </summary>
    public void Delay(string key, float now, float seconds)
    {
        if (string.IsNullOrEmpty(key) || !Finite(now) || !Finite(seconds) || seconds <= 0f)
            return;
        float until = now + Math.Max(Remaining(key, now), seconds);
        if (Finite(until))
            ready[key] = until;
    }
    static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
    public void Clear() { ready.Clear(); }
}

/// <summary>
/// The lock file is opened with FileShare.None and held until Dispose, so a second store on the
/// same path fails while this one is alive.
/// </summary>
public sealed class LootStoreR36 : IDisposable
{
    readonly string path;
    readonly Func<LootStateR36, string> encode;
    readonly Func<string, LootStateR36> decode;
    readonly FileStream writerLock;
    LootStateR36 current;
    readonly object gate = new object();
    /// <summary>
    /// The path is made absolute and its directory created before locking. A file over 64 MiB is
    /// refused, and a missing file starts a fresh state. If loading or validation throws, the lock
    /// is released before the exception propagates.
    /// </summary>
    public LootStoreR36(string path, Func<LootStateR36, string> encode, Func<string, LootStateR36> decode)
    {
        this.path = Path.GetFullPath(path);
        this.encode = encode;
        this.decode = decode;
        Directory.CreateDirectory(Path.GetDirectoryName(this.path));
        writerLock = new FileStream(this.path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try {
            if (File.Exists(this.path) && new FileInfo(this.path).Length > 64L * 1024 * 1024)
                throw new IOException("Ganimet kaydı çok büyük.");
            current = File.Exists(this.path) ? decode(File.ReadAllText(this.path)) : new LootStateR36();
            LootAuthorityR36.ValidateState(current);
        }
        catch { writerLock.Dispose(); throw; }
    }
    /// <summary>
    /// The callback gets a decoded copy of the encoded state, so anything it changes never reaches
    /// the held state.
    /// </summary>
    public T Read<T>(Func<LootStateR36, T> read)
    {
        lock (gate) return read(decode(encode(current)));
    }
    /// <summary>
    /// The change runs on a copy and is validated, encoded and written before current is replaced
    /// with the decoded written text. A throw from the change, validation or write leaves current
    /// as it was. All of this happens under the gate, so writes are serialised.
    /// </summary>
    public T Write<T>(Func<LootStateR36, T> change)
    {
        lock (gate)
        {
            var working = decode(encode(current));
            T result = change(working);
            LootAuthorityR36.ValidateState(working);
            string encoded = encode(working);
            AtomicWrite(path, encoded);
            current = decode(encoded);
            return result;
        }
    }
    /// <summary>
    /// Writes to a uniquely named temp file and forces it to disk with Flush(true). File.Replace
    /// then swaps it over an existing file, or File.Move is used when none exists. The encoder adds
    /// no BOM and throws on invalid UTF-16. The finally block removes the temp file only if a
    /// failure left it behind.
    /// </summary>
    public static void AtomicWrite(string path, string json)
    {
        string temp = path + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            byte[] data = new UTF8Encoding(false, true).GetBytes(json);
            using (var input = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { input.Write(data, 0, data.Length); input.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void Dispose() { writerLock.Dispose(); }
}

/// <summary>
/// Caches sprites by key, including null results, so a missing icon is looked up in Resources only
/// once. The cache is cleared at SubsystemRegistration so entries from an earlier play session are
/// not reused.
/// </summary>
public static class BradazaLootArtR39
{
    static readonly Dictionary<string, UnityEngine.Sprite> cache
        = new Dictionary<string, UnityEngine.Sprite>();
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset()
    {
        cache.Clear();
    }
    public static UnityEngine.Sprite Load(string key)
    {
        UnityEngine.Sprite sprite;
        if (!cache.TryGetValue(key, out sprite))
        {
            sprite = UnityEngine.Resources.Load<UnityEngine.Sprite>("BradazaLootR39/Icons/" + key);
            cache[key] = sprite;
        }
        return sprite;
    }
    /// <summary>
    /// Skill items use their catalog icon. "frost_staff" uses "staff", and every other item uses
    /// its slot name. The item must be non-null; For handles that check.
    /// </summary>
    public static string Key(LootItemR36 item)
    {
        var skill = LootSkillCatalogR39.Find(item.id);
        if (skill != null) return skill.icon;
        return item.id == "frost_staff" ? "staff" : item.slot;
    }
    public static UnityEngine.Sprite For(LootItemR36 item)
    {
        return item != null ? Load(Key(item)) : null;
    }
}

[Serializable] public sealed class LootDropProfileR72 {
    public string monsterId; public int chestPercent;
    public int itemCount, rarePercent, legendaryPercent;
    public System.Collections.Generic.List<LootItemWeightR401> itemWeights
        = new System.Collections.Generic.List<LootItemWeightR401>();
    /// <summary>
    /// Unlisted ids and a null list return 0, not the 100 used by LootDropRatesR401.
    /// </summary>
    public int WeightFor(string itemId) {
        if (itemWeights == null) return 0;
        foreach (LootItemWeightR401 e in itemWeights) if (e != null && e.id == itemId) return e.weight;
        return 0;
    }
}
[Serializable] public sealed class LootDropProfilesR72 {
    public System.Collections.Generic.List<LootDropProfileR72> profiles
        = new System.Collections.Generic.List<LootDropProfileR72>();
    /// <summary>
    /// Returns null for an empty id, a missing list or no match; otherwise the first matching
    /// profile.
    /// </summary>
    public LootDropProfileR72 Find(string monsterId) {
        return profiles == null || string.IsNullOrEmpty(monsterId) ? null
            : profiles.Find(p => p != null && p.monsterId == monsterId);
    }
    /// <summary>
    /// Requires 1–128 profiles with unique monster ids, a chest percent of 0–100 and an item count
    /// of 1–4. Rare and legendary must each be non-negative and sum to at most 100. Every weight id
    /// must exist in LootCatalogR36.Items and appear only once per profile, with a weight of
    /// 0–10000. Building the catalog dictionary throws if the catalog itself repeats an id.
    /// </summary>
    public void Validate() {
        if (profiles == null || profiles.Count == 0 || profiles.Count > 128)
            throw new System.ArgumentException("R72 canavar profil sayisi gecersiz.");
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var catalog = LootCatalogR36.Items.ToDictionary(i => i.id, System.StringComparer.Ordinal);
        foreach (LootDropProfileR72 profile in profiles) {
            if (profile == null || string.IsNullOrEmpty(profile.monsterId) || !seen.Add(profile.monsterId)
                || profile.chestPercent < 0 || profile.chestPercent > 100
                || profile.itemCount < 1 || profile.itemCount > 4
                || profile.rarePercent < 0 || profile.legendaryPercent < 0
                || profile.rarePercent + profile.legendaryPercent > 100
                || profile.itemWeights == null)
                throw new System.ArgumentException("R72 canavar olasiliklari gecersiz.");
            var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (LootItemWeightR401 w in profile.itemWeights)
                if (w == null || string.IsNullOrEmpty(w.id) || !ids.Add(w.id)
                    || !catalog.ContainsKey(w.id) || w.weight < 0 || w.weight > 10000)
                    throw new System.ArgumentException("R72 bilinmeyen veya tekrar eden esya agirligi: "
                        + profile.monsterId);
            // Pools are checked only for profiles that can drop a chest. The common share is the
            // remainder: rare 30 and legendary 10 leave 60 for common.
            if (profile.chestPercent > 0) {
                CheckPool(profile, catalog, "common", 100 - profile.rarePercent - profile.legendaryPercent);
                CheckPool(profile, catalog, "rare", profile.rarePercent);
                CheckPool(profile, catalog, "legendary", profile.legendaryPercent);
            }
        }
    }
    /// <summary>
    /// A pool with a zero share is skipped. Otherwise at least one positive-weight entry must have
    /// that rarity and role "any". Indexing the catalog cannot fail here because Validate has
    /// already confirmed every entry id exists.
    /// </summary>
    static void CheckPool(LootDropProfileR72 profile,
        System.Collections.Generic.Dictionary<string, LootItemR36> catalog,
        string rarity, int percent) {
        if (percent <= 0) return;
        if (!profile.itemWeights.Any(entry => entry.weight > 0
            && catalog[entry.id].rarity == rarity && catalog[entry.id].role == "any"))
            throw new System.ArgumentException("R72 " + profile.monsterId + " " + rarity
                + " havuzunda her kahramanin kullanabilecegi esya yok.");
    }
    /// <summary>
    /// Validation runs first, then every profile and weight entry is recreated, so the copy shares
    /// no objects with this instance.
    /// </summary>
    public LootDropProfilesR72 Copy() {
        Validate();
        var copy = new LootDropProfilesR72();
        foreach (LootDropProfileR72 p in profiles) {
            var part = new LootDropProfileR72 { monsterId = p.monsterId,
                chestPercent = p.chestPercent, itemCount = p.itemCount,
                rarePercent = p.rarePercent, legendaryPercent = p.legendaryPercent };
            foreach (LootItemWeightR401 w in p.itemWeights)
                part.itemWeights.Add(new LootItemWeightR401 { id = w.id, weight = w.weight });
            copy.profiles.Add(part);
        }
        return copy;
    }
}
}
