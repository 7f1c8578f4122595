/*
 * Builds a playable spider hero at runtime from one configured asset and adds it to the hero
 * catalog and to every roster screen. The ScriptableObject holds the model, prefab, icons,
 * animation bank and balance numbers, and Ready checks those links before anything is built. The
 * static roster class turns the asset into a hero card, five skills, ability definitions and a
 * HeroDefinition, then appends the card to the catalog. It hooks scene loads and the roster's
 * selection event so each roster receives the hero. A separate MonoBehaviour draws an animated
 * poison marker mesh on a target until the target dies or the mark's time runs out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;

namespace Bradaza.Heroes.R31
{
    /// <summary>
    /// The menu entry lets the asset be created in the editor; at runtime it is found only through
    /// ResourcePath, so the asset must sit in a Resources folder under that path.
    /// </summary>
    [CreateAssetMenu(menuName = "Bradaza/R76.23.1 Shelob Source", fileName = "ShelobSource")]
    public sealed class BradazaShelobSourceR76231 : ScriptableObject
    {
        public const string ResourcePath = "BradazaShelobR76231/ShelobSource";
        public const string CardId = "SHELOB";
        public const string HeroId = "R31_SHELOB";
        public const string DisplayName = "Yakutgöz";
        public const string SourceCharacterId = "K02";
        public const float DefaultPlayableVisualScale = 0.42f;
        /// <summary>
        /// Fallback path, read by AnimationBank only when the animationBank field is left
        /// unassigned.
        /// </summary>
        public const string AnimationBankResourcePath = "BradazaAnimationBanksR387/29067b430ff7da2e382b21925806ae9b";

        [Header("Build references")]
        public GameObject visualPrefab;
        public GameObject spiderlingPrefab;
        public BradazaCharacterDefinitionR27 definition;
        public BradazaCharacterSkillProfileR29 sourceSkills;
        public BradazaAnimationBankR387 animationBank;
        public Sprite portrait;
        /// <summary>
        /// Indexed by skill slot 0 to 4 in Skill; a slot past the array's end gets a null icon
        /// instead of an error.
        /// </summary>
        public Sprite[] skillIcons = new Sprite[5];

        [Header("Hero balance")]
        public float baseHealth = 300f;
        public float baseAttack = 29f;
        public float baseArmor = 24f;
        public float moveSpeed = 5.25f;
        public float attackRange = 2.8f;
        public float attackInterval = 1.15f;
        public float healthPerLevel = 30f;
        public float attackPerLevel = 3f;
        public float armorPerLevel = 1.4f;
        /// <summary>
        /// Min only limits values typed in the inspector; values set from code are not clamped.
        /// </summary>
        [Min(.1f)] public float visualScale = DefaultPlayableVisualScale;

        [Header("Doğuştan - Ezici Gövde")]
        [Min(.1f)] public float trampleRadius = 1.35f;
        [Min(0f)] public float trampleMinSpeed = .65f;
        [Min(.05f)] public float trampleScanInterval = .12f;

        [Header("1 - Zehirli İğne")]
        public float poisonCooldown = 14f;
        public float poisonRange = 3.4f;
        public float poisonInitialFactor = 1.25f;
        public float poisonTickFactor = .12f;
        /// <summary>
        /// Prepare passes this count as the poison skill's duration after Mathf.Max(1, ...), so 0
        /// or a negative count becomes 1.
        /// </summary>
        public int poisonTicks = 6;

        [Header("2 - Ağ ile Hapsetme")]
        public float webCooldown = 18f;
        public float webRange = 12f;
        public float webRadius = 3.2f;
        public float webDamageFactor = .35f;
        public float webRootSeconds = 2.25f;
        public float webBossSlow = .30f;

        [Header("3 - Tünel")]
        public float tunnelCooldown = 26f;
        public float tunnelRange = 14f;
        /// <summary>
        /// The tunnel skill's duration is enter plus exit time (1 + 1 = 2 s with the defaults), and
        /// its cast time is the enter time alone.
        /// </summary>
        public float tunnelEnterSeconds = 1f;
        public float tunnelExitSeconds = 1f;

        [Header("4 - Dehşet (pasif)")]
        public float terrorRadius = 4.5f;
        public float terrorSeconds = 1.25f;
        public float terrorBossSlow = .20f;
        public float terrorBossSlowSeconds = 2f;

        [Header("5 - Örümcek Yavruları")]
        public float spiderlingCooldown = 60f;
        public float spiderlingLifetime = 25f;
        public int spiderlingCount = 5;
        public int spiderlingCap = 5;
        public float spiderlingScale = .55f;
        public float spiderlingHealthFactor = .16f;
        public float spiderlingDamageFactor = .18f;
        public float spiderlingAttackInterval = 1.35f;

        /// <summary>
        /// Returns null when no asset exists at ResourcePath; Prepare logs that case and stops.
        /// </summary>
        public static BradazaShelobSourceR76231 Load()
        {
            return Resources.Load<BradazaShelobSourceR76231>(ResourcePath);
        }

        /// <summary>
        /// Prefers the serialized reference and falls back to a Resources load on every read while
        /// the field is null; yields null when both are missing.
        /// </summary>
        public BradazaAnimationBankR387 AnimationBank
        {
            get
            {
                if (animationBank != null) return animationBank;
                return Resources.Load<BradazaAnimationBankR387>(AnimationBankResourcePath);
            }
        }

        /// <summary>
        /// Matches clip names exactly with a case-sensitive ordinal compare and returns the first
        /// match; an empty id, a missing bank or a null clip array all give null, which is how the
        /// passive skill's empty animation id ends up with no clip.
        /// </summary>
        public AnimationClip FindAnimationClip(string animationId)
        {
            if (string.IsNullOrEmpty(animationId)) return null;
            var bank = AnimationBank;
            AnimationClip[] clips = bank != null ? bank.clips : null;
            return clips == null ? null : Array.Find(clips, clip => clip != null && string.Equals(clip.name, animationId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported; reason stays null
        /// when every check passes.
        /// </summary>
        public bool Ready(out string reason)
        {
            reason = null;
            if (visualPrefab == null || definition == null || sourceSkills == null)
            {
                reason = "K02 model/tanım/yetenek kaynak bağlantısı eksik.";
                return false;
            }
            if (sourceSkills.skills == null || sourceSkills.skills.Length < 5)
            {
                reason = "K02 beşli kaynak yetenek profili eksik.";
                return false;
            }
            // The search includes inactive children, so a prefab whose animation component sits on
            // a disabled child still passes.
            var animations = visualPrefab.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            if (animations == null || animations.Definition == null || animations.Animator == null)
            {
                reason = "K02 gerçek iskelet/Animator bağlantısı eksik.";
                return false;
            }
            var bank = AnimationBank;
            if (bank == null)
            {
                reason = "K02 tam animasyon bankası eksik: " + AnimationBankResourcePath;
                return false;
            }
            if (bank.controller == null || bank.clips == null || bank.clips.Length == 0)
            {
                reason = "K02 tam animasyon bankasının controller/klip bağlantısı eksik.";
                return false;
            }
            // Every clip here must exist in the bank; four of them are the ones Prepare hands to
            // Skill, so a failed Ready stops a skill from being built with a null animation.
            string[] requiredClips =
            {
                "MUSHELOB_ATKA_cef0fe53",
                "MUSHELOB_SPCA_656ed1d9",
                "MUSHELOB_WEBA_caef21b2",
                "MUSHELOB_WEBB_5255fb31",
                "MUSHELOB_TUNA_8e93241c",
                "MUSHELOB_TUNB_ba28bccd"
            };
            for (int i = 0; i < requiredClips.Length; i++)
            {
                if (FindAnimationClip(requiredClips[i]) == null)
                {
                    reason = "K02 gerçek klibi eksik: " + requiredClips[i];
                    return false;
                }
            }
            // Checked last; this prefab becomes the card's summonPrefab.
            if (spiderlingPrefab == null)
            {
                reason = "S_Spider yavru prefab bağlantısı eksik.";
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Shows a tinted, animated mesh for a poisoned combatant; Initialize must be called right
    /// after the component is added, and a false result means no child mesh was built.
    /// </summary>
    internal sealed class BradazaShelobPoisonMarkR76231 : MonoBehaviour
    {
        /// <summary>
        /// Per-mesh animation state: source keeps the base UVs untouched so each frame is
        /// recomputed from them rather than piling up, and working is the buffer reused for the
        /// result.
        /// </summary>
        private sealed class UvMotion
        {
            public Mesh mesh;
            public Vector2[] source;
            public Vector2[] working;
            public float scrollU;
            public float rotationHz;
        }

        private Combatant target;
        /// <summary>
        /// Starts at 0, so the first Refresh sets it to now plus the given seconds.
        /// </summary>
        private float expiresAt;
        private float startedAt;
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        private readonly List<UvMotion> uvMotions = new List<UvMotion>();

        /// <summary>
        /// Refresh runs before Build so the expiry is set even if the model fails; with invalid
        /// seconds expiresAt stays 0 and LateUpdate destroys the mark on its first frame.
        /// </summary>
        public bool Initialize(Combatant victim, float seconds)
        {
            target = victim;
            startedAt = Time.time;
            Refresh(seconds);
            return Build();
        }

        /// <summary>
        /// Only ever extends the expiry: expiring at 16 s, a Refresh(2) at 10 s gives max(16, 12) =
        /// 16, so it is unchanged, while Refresh(8) moves it to 18; non-positive, NaN or infinite
        /// values are ignored.
        /// </summary>
        public void Refresh(float seconds)
        {
            if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
            expiresAt = Mathf.Max(expiresAt, Time.time + seconds);
        }

        private void LateUpdate()
        {
            // The null test also catches a destroyed target object, as Unity compares destroyed
            // objects equal to null.
            if (target == null || !target.IsAlive || Time.time >= expiresAt)
            {
                Destroy(gameObject);
                return;
            }

            float elapsed = Time.time - startedAt;
            for (int i = 0; i < uvMotions.Count; i++)
            {
                UvMotion motion = uvMotions[i];
                // Converts turns per second to radians: at 0.1 Hz, after 5 s the angle is 5 × 0.1
                // × 2π = π, a half turn.
                float turns = elapsed * motion.rotationHz * Mathf.PI * 2f;
                float cos = Mathf.Cos(turns);
                float sin = Mathf.Sin(turns);
                for (int vertex = 0; vertex < motion.source.Length; vertex++)
                {
                    Vector2 uv = motion.source[vertex];
                    if (motion.rotationHz != 0f)
                    {
                        // Rotation is about the UV centre (0.5, 0.5), so the texture spins in
                        // place instead of around a corner.
                        float centered_u = uv.x - .5f;
                        float centered_v = uv.y - .5f;
                        uv = new Vector2(
                            centered_u * cos - centered_v * sin + .5f,
                            centered_u * sin + centered_v * cos + .5f);
                    }
                    // Scroll is added after rotation and grows with elapsed time; at 0.05 per
                    // second it has moved 0.5 after 10 s.
                    uv.x += elapsed * motion.scrollU;
                    motion.working[vertex] = uv;
                }
                // Assigning the array writes all UVs of the mesh each frame; the same working
                // buffer is reused on the next frame.
                motion.mesh.uv = motion.working;
            }
        }

        private void OnDisable()
        {
            // Removes the mark when it is disabled because the target died or its object went
            // inactive; in any other disable the mark is kept.
            if (target != null && (!target.IsAlive || !target.gameObject.activeInHierarchy))
                Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The meshes were built at runtime in AddPart and are not assets, so they are
            // destroyed here; the child GameObjects go with this object.
            foreach (Mesh mesh in ownedMeshes)
                if (mesh != null) Destroy(mesh);
            ownedMeshes.Clear();
            uvMotions.Clear();
        }

        /// <summary>
        /// Reads the FX model by name, then adds one child per part: the streak texture is added
        /// twice, with opposite scroll and the second at 0.9 U scale, the barb texture rotates at
        /// 0.1 Hz, and every other part is static.
        /// </summary>
        private bool Build()
        {
            BradazaFxModelR316 model = BradazaNativeFxR316.Model("excripple");
            if (model == null || model.parts == null || model.parts.Length == 0)
                return false;

            foreach (BradazaFxPartR316 part in model.parts)
            {
                if (part == null) continue;
                if (string.Equals(part.texture, "exlightstreaks", StringComparison.OrdinalIgnoreCase))
                {
                    AddPart(model, part, 1f, .05f, 0f, "_ScrollA");
                    AddPart(model, part, .9f, -.05f, 0f, "_ScrollB");
                }
                else if (string.Equals(part.texture, "exbarb", StringComparison.OrdinalIgnoreCase))
                {
                    AddPart(model, part, 1f, 0f, .1f, "_Rotate");
                }
                else
                {
                    AddPart(model, part, 1f, 0f, 0f, string.Empty);
                }
            }
            // True when the transform has any child after the loop; parts skipped for missing data
            // or material add none.
            return transform.childCount > 0;
        }

        private void AddPart(
            BradazaFxModelR316 model,
            BradazaFxPartR316 part,
            float uScale,
            float scrollU,
            float rotationHz,
            string suffix)
        {
            // Vertices are a flat list of x, y, z floats, so fewer than 3 floats means not even
            // one vertex.
            if (part.vertices == null || part.triangles == null || part.vertices.Length < 3) return;

            Material shared = BradazaNativeFxR316.Material(part.texture, part.mode);
            if (shared == null) return;
            // Integer division drops a trailing partial triple: 12 floats give 4 vertices, 13
            // floats still give 4.
            int vertexCount = part.vertices.Length / 3;
            Vector3[] vertices = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            Color[] colors = new Color[vertexCount];
            Color32 tint = PoisonSourceTint(part.texture);
            for (int i = 0; i < vertexCount; i++)
            {
                // The vertex comes from the shared FX helper, with 0 passed as its third argument.
                vertices[i] = BradazaNativeFxR316.ModelVertex(model, part, 0, i);
                // UVs are flat u, v pairs; a vertex without a full pair keeps (0, 0), and only u
                // is multiplied by uScale.
                if (part.uv != null && part.uv.Length >= i * 2 + 2)
                    uvs[i] = new Vector2(part.uv[i * 2] * uScale, part.uv[i * 2 + 1]);
                colors[i] = tint;
            }

            string source = string.IsNullOrEmpty(part.texture) ? "Untextured" : part.texture;
            Mesh mesh = new Mesh
            {
                name = "Shelob_EXCripple_" + source + suffix,
                vertices = vertices,
                uv = uvs,
                colors = colors,
                triangles = part.triangles
            };
            mesh.RecalculateBounds();
            // Recorded so OnDestroy can free the mesh.
            ownedMeshes.Add(mesh);

            var child = new GameObject(mesh.name);
            // Passing false keeps the child at identity local placement, so the model's vertices
            // stay in the mark's local space.
            child.transform.SetParent(transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = shared;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Only moving parts are tracked; the source copy is taken after uScale was applied, so
            // the scaled UVs are the ones animated.
            if (scrollU != 0f || rotationHz != 0f)
            {
                uvMotions.Add(new UvMotion
                {
                    mesh = mesh,
                    source = (Vector2[])uvs.Clone(),
                    working = new Vector2[uvs.Length],
                    scrollU = scrollU,
                    rotationHz = rotationHz
                });
            }
        }

        /// <summary>
        /// Vertex colours per texture name, compared without case; any other texture gets opaque
        /// white, so its material colours are not changed by the vertex colour.
        /// </summary>
        private static Color32 PoisonSourceTint(string texture)
        {
            if (string.Equals(texture, "exglow02", StringComparison.OrdinalIgnoreCase))
                return new Color32(177, 0, 0, 255);
            if (string.Equals(texture, "exbarb", StringComparison.OrdinalIgnoreCase))
                return new Color32(144, 0, 0, 255);
            if (string.Equals(texture, "exlightstreaks", StringComparison.OrdinalIgnoreCase))
                return new Color32(29, 5, 0, 255);
            return new Color32(255, 255, 255, 255);
        }
    }

    /// <summary>
    /// Owned collects each runtime object created here so Clear can destroy it; Reported holds keys
    /// of messages already logged, so each error or warning appears once until Clear.
    /// </summary>
    public static class BradazaShelobHeroRosterR76231
    {
        private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        private static readonly HashSet<string> Reported = new HashSet<string>();

        /// <summary>
        /// Null values are passed through without being tracked.
        /// </summary>
        private static T Own<T>(T value) where T : UnityEngine.Object
        {
            if (value != null) Owned.Add(value);
            return value;
        }

        /// <summary>
        /// Destroys every tracked runtime object and resets Reported, so failures are logged again
        /// on the next attempt.
        /// </summary>
        public static void Clear()
        {
            foreach (UnityEngine.Object item in Owned)
                if (item != null) UnityEngine.Object.Destroy(item);
            Owned.Clear();
            Reported.Clear();
        }

        public static void Prepare(BradazaHeroCatalogR31 catalog)
        {
            // A catalog that already holds this card id is left alone, so repeated calls never add
            // a second card.
            if (catalog == null || catalog.Find(BradazaShelobSourceR76231.CardId) != null) return;
            BradazaShelobSourceR76231 source = BradazaShelobSourceR76231.Load();
            string reason = null;
            if (source == null || !source.Ready(out reason))
            {
                if (Reported.Add("source"))
                    Debug.LogError("[BRADAZA R76.23.1] Yakutgöz kahramanı eklenemedi: "
                        + (source == null ? "Resources/" + BradazaShelobSourceR76231.ResourcePath + " eksik." : reason));
                return;
            }

            var stats = Own(ActorStats.CreateRuntime(
                BradazaShelobSourceR76231.DisplayName,
                source.baseHealth,
                source.baseAttack,
                source.moveSpeed,
                source.attackRange,
                source.attackInterval));
            var card = Own(ScriptableObject.CreateInstance<BradazaHeroCardR31>());
            card.name = "Shelob_Runtime";
            // HideAndDontSave keeps the runtime card out of the hierarchy and out of saved data.
            card.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            card.id = BradazaShelobSourceR76231.CardId;
            card.title = BradazaShelobSourceR76231.DisplayName;
            card.role = "Ezici gövde, zehir, ağ kontrolü, tünel baskını ve yavru çağrısı";
            card.definition = source.definition;
            card.sourceSkills = source.sourceSkills;
            card.portrait = source.portrait;
            card.accent = new Color(.62f, .12f, .13f);
            // Percent of a speed of 5: the default 5.25 gives 5.25 / 5 × 100 = 105.
            card.movePercent = Mathf.RoundToInt(source.moveSpeed / 5f * 100f);
            card.healthPerLevel = source.healthPerLevel;
            card.attackPerLevel = source.attackPerLevel;
            card.armorPerLevel = source.armorPerLevel;
            card.ranged = false;
            card.basicRange = source.attackRange;
            card.meleeRange = source.attackRange;
            card.rangedAttack = source.sourceSkills.rangedAttack;
            card.meleeAttack = source.sourceSkills.meleeAttack;
            card.summonPrefab = source.spiderlingPrefab;
            card.baseHealth = source.baseHealth;
            card.baseAttack = source.baseAttack;
            card.baseArmor = source.baseArmor;
            card.attackInterval = source.attackInterval;

            // Entries are in slot order 0 to 4, which is the index Skill uses for skillIcons; the
            // passive entry has zero cooldown and range and an empty animation id, so its clip is
            // null.
            card.skills = new HeroSkillR31[]
            {
                Skill(source, 0, "SHELOB_1", "Zehirli İğne",
                    "Seçili yerdeki düşmanı gerçek iğne vuruşuyla zehirler. İlk darbeden sonra 6 sn süreli zehir ve hedefte kırmızı zehir işareti kalır.",
                    HeroTargetR31.Enemy, source.poisonCooldown, source.poisonRange, 0f,
                    Mathf.Max(1, source.poisonTicks), source.poisonInitialFactor,
                    "MUSHELOB_SPCA_656ed1d9", 1.10f),
                Skill(source, 1, "SHELOB_2", "Ağ ile Hapsetme",
                    "Seçilen alana gerçek ağ saldırısı yapar. Sıradan düşmanları kökler; bossları yavaşlatır.",
                    HeroTargetR31.Ground, source.webCooldown, source.webRange, source.webRadius, source.webRootSeconds,
                    source.webDamageFactor, "MUSHELOB_WEBA_caef21b2", .90f),
                Skill(source, 2, "SHELOB_3", "Tünel",
                    "Güvenli seçilen zeminde toprağı yararak yer altına girer ve hedef noktadan yeniden çıkar.",
                    HeroTargetR31.Teleport, source.tunnelCooldown, source.tunnelRange, 0f,
                    source.tunnelEnterSeconds + source.tunnelExitSeconds, 0f,
                    "MUSHELOB_TUNA_8e93241c", source.tunnelEnterSeconds),
                Skill(source, 3, "SHELOB_P", "Dehşet",
                    "Pasif: Tünelden çıktığında yakındaki sıradan düşmanları korkutur; bossları kısa süre yavaşlatır.",
                    HeroTargetR31.Self, 0f, 0f, source.terrorRadius, source.terrorSeconds, 0f, string.Empty, 0f, true),
                Skill(source, 4, "SHELOB_5", "Örümcek Yavruları",
                    "Yakutgöz'ün tarafında savaşan beş küçük örümcek çağırır. Yavrular süre bitince veya Yakutgöz ölünce kaybolur.",
                    HeroTargetR31.Self, source.spiderlingCooldown, 0f, 2.5f, source.spiderlingLifetime,
                    0f, "MUSHELOB_ATKA_cef0fe53", .65f)
            };

            // One value per skill, passed as the third argument of CreateRuntimeR76204; the array
            // must have at least as many entries as card.skills, or the loop throws.
            int[] requirements = { 1, 2, 4, 6, 10 };
            AbilityDefinition[] abilities = new AbilityDefinition[card.skills.Length];
            for (int i = 0; i < abilities.Length; i++)
            {
                HeroSkillR31 skill = card.skills[i];
                abilities[i] = Own(AbilityDefinition.CreateRuntimeR76204(
                    skill.title,
                    skill.description,
                    requirements[i],
                    skill.cooldown,
                    skill.factor,
                    skill.range,
                    skill.radius,
                    skill.duration,
                    card.accent,
                    skill.icon));
            }
            card.hero = Own(HeroDefinition.CreateRuntimeR76231(
                card.HeroId,
                card.title,
                source.visualPrefab,
                stats,
                abilities,
                card.accent));
            // On failure the card is not appended, so a later Prepare call finds no card and tries
            // again; objects created so far stay in Owned until Clear.
            if (card.hero == null)
            {
                if (Reported.Add("hero")) Debug.LogError("[BRADAZA R76.23.1] Yakutgöz HeroDefinition oluşturulamadı.");
                return;
            }
            // Appends by copying into a larger array; catalog.cards must not be null here.
            Array.Resize(ref catalog.cards, catalog.cards.Length + 1);
            catalog.cards[catalog.cards.Length - 1] = card;
        }

        /// <summary>
        /// Builds one skill entry, clamping every negative number to 0 and looking up the clip by
        /// id; the icon is null when the slot is past the icon array.
        /// </summary>
        private static HeroSkillR31 Skill(
            BradazaShelobSourceR76231 source,
            int slot,
            string id,
            string title,
            string description,
            HeroTargetR31 target,
            float cooldown,
            float range,
            float radius,
            float duration,
            float factor,
            string animationId,
            float castTime,
            bool passive = false)
        {
            return new HeroSkillR31
            {
                id = id,
                title = title,
                description = description,
                target = target,
                cooldown = Mathf.Max(0f, cooldown),
                range = Mathf.Max(0f, range),
                radius = Mathf.Max(0f, radius),
                duration = Mathf.Max(0f, duration),
                factor = Mathf.Max(0f, factor),
                castTime = Mathf.Max(0f, castTime),
                passive = passive,
                animationId = animationId,
                animation = source.FindAnimationClip(animationId),
                icon = source.skillIcons != null && slot < source.skillIcons.Length ? source.skillIcons[slot] : null
            };
        }

        /// <summary>
        /// Runs before any scene at play start and removes the handlers, so a play session that
        /// starts without a domain reload does not keep handlers from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistration()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            HeroRosterController.PreparingSelectionR7617 -= RegisterRoster;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Subscribe()
        {
            // Removing before adding ensures each handler is attached once even if this runs more
            // than once.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
            HeroRosterController.PreparingSelectionR7617 -= RegisterRoster;
            HeroRosterController.PreparingSelectionR7617 += RegisterRoster;
        }

        /// <summary>
        /// Registers rosters that are already present once the first scene has loaded; later scenes
        /// go through SceneLoaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterFirstScene() { RegisterLoadedRosters(); }
        private static void SceneLoaded(Scene scene, LoadSceneMode mode) { RegisterLoadedRosters(); }

        private static void RegisterLoadedRosters()
        {
            // Inactive rosters are included; only those whose GameObject belongs to a valid,
            // loaded scene are registered.
            foreach (HeroRosterController roster in UnityEngine.Object.FindObjectsByType<HeroRosterController>(FindObjectsInactive.Include))
                if (roster != null && roster.gameObject.scene.IsValid() && roster.gameObject.scene.isLoaded)
                    RegisterRoster(roster);
        }

        /// <summary>
        /// Does not build the hero itself: it reads the card that Prepare placed in the catalog
        /// instance, and if the card, its hero or the hero's visual prefab is missing it warns once
        /// and leaves the roster unchanged.
        /// </summary>
        private static void RegisterRoster(HeroRosterController roster)
        {
            if (roster == null) return;
            BradazaHeroCardR31 source = BradazaHeroCatalogR31.Instance?.Find(BradazaShelobSourceR76231.CardId);
            if (source?.hero?.VisualPrefab != null)
            {
                roster.EnsureHeroR7617(source.hero);
                return;
            }
            if (Reported.Add("roster"))
                Debug.LogWarning("[BRADAZA R76.23.1] Yakutgöz seçim ekranına eklenemedi; kaynak kart hazır değil.");
        }
    }
}
