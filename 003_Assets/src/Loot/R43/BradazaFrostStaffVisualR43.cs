/*
 * Attaches a frost glow, made of a crystal mesh, a camera-facing halo quad and a point light, to
 * the staff tip of the local player's current hero while that hero is a caster with frost_staff
 * equipped as its weapon. A persistent installer rechecks every 0.35 seconds, or on the next frame
 * after the loot runtime raises Changed. Refresh finds the player, hero and tip and rebuilds only
 * when the visual or tip changes. ClearEffect removes the objects and the materials and meshes
 * this component created. Update animates the halo and light every frame.
 */
using System.Reflection;
using Bradaza.Combat;
using Bradaza.Loot.R36;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Loot.R43 {
    /// <summary>
    /// Makes this Update run after components with lower execution order values, which includes the
    /// default of 0.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class BradazaFrostStaffVisualR43 : MonoBehaviour {
        static readonly Color Ice = new Color(.16f, .76f, 1f, 1f);
        /// <summary>
        /// Reads the private staffTip field of the mage animations. This is null if no such field
        /// exists, and FindTip then skips that last fallback.
        /// </summary>
        static readonly FieldInfo MageTipField = typeof(BradazaMageAnimations).GetField("staffTip", BindingFlags.Instance | BindingFlags.NonPublic);
        const string ItemId = "frost_staff", EffectName = "R43_AyazAsasi_UcGorseli";
        BradazaLootRuntimeR36 observedLoot;
        Transform boundVisual, boundTip; GameObject effect; Transform halo; Light tipLight;
        Material crystalMaterial, haloMaterial; Mesh crystalMesh, quadMesh;
        /// <summary>
        /// dirty starts true, so the first Update refreshes at once without waiting for nextCheck.
        /// </summary>
        bool dirty = true; float nextCheck;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() {
            if (FindAnyObjectByType<BradazaFrostStaffVisualR43>() != null) return;
            var installer = new GameObject(nameof(BradazaFrostStaffVisualR43));
            DontDestroyOnLoad(installer);
            installer.AddComponent<BradazaFrostStaffVisualR43>();
        }
        void Update() {
            if (dirty || Time.unscaledTime >= nextCheck) {
                dirty = false; nextCheck = Time.unscaledTime + .35f; Refresh();
            }
            if (!effect) return;
            // pulse swings between 0.93 and 1.07 over about 2.5 seconds. It uses scaled time, so
            // it freezes while timeScale is 0.
            float pulse = 1f + .07f * Mathf.Sin(Time.time * 2.5f);
            if (halo) {
                var cam = Camera.main; if (cam) halo.rotation = cam.transform.rotation;
                // Dividing by the tip's average world scale keeps the halo near 0.29 world units
                // times pulse. For example, a tip at scale 0.5 gets a local size of 0.58 × pulse.
                float size = .29f * pulse / AnchorScale(boundTip);
                halo.localScale = new Vector3(size, size, size);
            }
            // Intensity moves between 0.33 and 0.51, in step with the halo pulse.
            if (tipLight) tipLight.intensity = .42f + .09f * Mathf.Sin(Time.time * 2.5f);
        }
        void Refresh() {
            var loot = BradazaLootRuntimeR36.Instance;
            // Moves the subscription when the runtime instance changes, so a replaced instance no
            // longer marks this dirty.
            if (observedLoot != loot) {
                if (observedLoot) observedLoot.Changed -= MarkDirty;
                observedLoot = loot; if (observedLoot) observedLoot.Changed += MarkDirty;
            }
            var player = loot ? loot.PlayerR39 : null;
            var roster = player ? player.GetComponent<HeroRosterController>() : null;
            var visual = player && player.VisualRoot ? player.VisualRoot.transform : null;
            // If any link from loot to equipped staff is missing, the effect is removed.
            if (!roster || !roster.CurrentHero || !visual || !HasEquippedFrostStaff(loot, roster.CurrentHero.HeroId)) { ClearEffect(); return; }
            var tip = FindTip(visual); if (!tip) { ClearEffect(); return; }
            // If the same visual and tip are already bound, the existing effect is kept instead of
            // being rebuilt every 0.35 seconds.
            if (effect && boundVisual == visual && boundTip == tip) return;
            ClearEffect(); boundVisual = visual; boundTip = tip; BuildEffect(tip);
        }
        static bool HasEquippedFrostStaff(BradazaLootRuntimeR36 loot, string heroId) {
            if (!loot || !loot.IsConnected || loot.View == null || loot.View.members == null || loot.View.equipment == null || loot.View.inventory == null) return false;
            // The local member is the one whose playerId matches selfId. Find returns null when
            // there is none.
            LootViewR36 view = loot.View; LootPublicMemberR36 self = view.members.Find(m => m.playerId == view.selfId);
            if (self == null || self.heroId != heroId || self.role != "caster") return false;
            foreach (LootEquippedR36 equipped in view.equipment) {
                if (equipped == null || equipped.heroId != heroId || equipped.slot != "weapon") continue;
                LootOwnedR36 owned = view.inventory.Find(item => item.instanceId == equipped.instanceId);
                // The inventory item must match frost_staff and the weapon slot and also pass the
                // catalog's CanUse check for this hero and role.
                if (owned != null && owned.item != null && owned.item.id == ItemId && owned.item.slot == "weapon" &&
                    LootCatalogR36.CanUse(owned.item, new LootMemberR36 { heroId = heroId, role = self.role })) return true;
            }
            return false;
        }
        static Transform FindTip(Transform visual) {
            Transform fallback = null;
            // Inactive children are searched too. STAFF_LIGHT wins immediately. A later STAFFFX
            // replaces a tip-named fallback, but a tip name never replaces STAFFFX.
            foreach (Transform child in visual.GetComponentsInChildren<Transform>(true)) {
                if (child.name == "STAFF_LIGHT") return child;
                if (child.name == "STAFFFX") fallback = child;
                if (fallback == null && (child.name == "StaffTip" || child.name == "staffTip" || child.name == "Staff_Tip")) fallback = child;
            }
            if (fallback) return fallback;
            var animations = visual.GetComponentInChildren<BradazaMageAnimations>(true);
            var provided = animations != null && MageTipField != null ? MageTipField.GetValue(animations) as Transform : null;
            // The reflected tip is used only if it sits under this visual.
            return provided != null && provided.IsChildOf(visual) ? provided : null;
        }
        void BuildEffect(Transform tip) {
            // Parenting with worldPositionStays false puts the effect exactly on the tip and makes
            // it follow the tip.
            effect = new GameObject(EffectName); effect.transform.SetParent(tip, false);
            effect.transform.localPosition = Vector3.zero; effect.transform.localRotation = Quaternion.identity;
            // If this shader is not found, only the crystal is skipped. The halo and light are
            // still built.
            Shader lit = Shader.Find("Universal Render Pipeline/Unlit");
            if (lit) {
                crystalMaterial = new Material(lit) { name = "R43 Ayaz kristali (runtime)" };
                crystalMaterial.SetColor("_BaseColor", Ice);
                crystalMesh = CreateCrystalMesh();
            var crystal = new GameObject("Buz mavisi asa kristali"); crystal.transform.SetParent(effect.transform, false);
                // As with the halo, this cancels the tip's scale, so the crystal stays about 0.19
                // world units.
                crystal.transform.localScale = Vector3.one * (.19f / AnchorScale(tip));
                crystal.AddComponent<MeshFilter>().sharedMesh = crystalMesh;
                var renderer = crystal.AddComponent<MeshRenderer>(); renderer.sharedMaterial = crystalMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            }
            // The halo needs both resources. Otherwise halo stays null and Update skips it.
            var shader = Resources.Load<Shader>("BradazaLootR43/FrostGlow");
            var flare = Resources.Load<Texture2D>("BradazaLootR43/FrostFlare");
            if (shader && flare) {
                haloMaterial = new Material(shader) { name = "R43 Ayaz pariltisi (runtime)", mainTexture = flare };
                quadMesh = CreateQuadMesh();
                halo = new GameObject("Buz mavisi asa isigi").transform; halo.SetParent(effect.transform, false);
                halo.localScale = Vector3.one * (.29f / AnchorScale(tip));
                halo.gameObject.AddComponent<MeshFilter>().sharedMesh = quadMesh;
                var rend = halo.gameObject.AddComponent<MeshRenderer>(); rend.sharedMaterial = haloMaterial;
                rend.shadowCastingMode = ShadowCastingMode.Off; rend.receiveShadows = false;
            }
            tipLight = effect.AddComponent<Light>();
            tipLight.type = LightType.Point; tipLight.color = Ice; tipLight.range = .85f; tipLight.intensity = .42f; tipLight.shadows = LightShadows.None;
        }
        static float AnchorScale(Transform tip) {
            if (!tip) return 1f;
            Vector3 scale = tip.lossyScale;
            // This is the mean of the absolute axis scales, for example (2, 2, −2) gives 2. The
            // 0.01 floor keeps the later divisions finite.
            return Mathf.Max(.01f, (Mathf.Abs(scale.x) + Mathf.Abs(scale.y) + Mathf.Abs(scale.z)) / 3f);
        }
        static Mesh CreateCrystalMesh() {
            Vector3 top = new Vector3(0, .6f, 0), bottom = new Vector3(0, -.45f, 0);
            Vector3 right = new Vector3(.2f, 0, 0), front = new Vector3(0, 0, .2f), left = new Vector3(-.2f, 0, 0), back = new Vector3(0, 0, -.2f);
            var mesh = new Mesh { name = "R43 Asa ucu kristali" };
            // Builds an octahedron 1.05 tall and 0.4 wide. Each of the 8 triangles has its own 3
            // vertices, so RecalculateNormals gives flat facets.
            mesh.vertices = new[] { top, front, right, top, left, front, top, back, left, top, right, back,
                bottom, right, front, bottom, front, left, bottom, left, back, bottom, back, right };
            mesh.triangles = new[] { 0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23 };
            mesh.RecalculateNormals(); return mesh;
        }
        static Mesh CreateQuadMesh() {
            var mesh = new Mesh { name = "R43 Asa isigi duzlemi" };
            mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Clockwise winding makes the front face −z. Since the halo copies the camera's
            // rotation, that face points back toward the camera.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            return mesh;
        }
        /// <summary>
        /// Changed handler. It only sets the flag, so the rebuild runs in the next Update.
        /// </summary>
        void MarkDirty() { dirty = true; }
        void ClearEffect() {
            // Destroy is deferred to the end of the frame, so the fields are nulled now to let a
            // rebuild in the same Refresh start clean.
            if (effect) Destroy(effect);
            effect = null; halo = null; tipLight = null; boundVisual = null; boundTip = null;
            // Runtime-created materials and meshes are not freed with the GameObject, so they are
            // destroyed here.
            if (crystalMaterial) Destroy(crystalMaterial);
            if (haloMaterial) Destroy(haloMaterial);
            if (crystalMesh) Destroy(crystalMesh);
            if (quadMesh) Destroy(quadMesh);
            crystalMaterial = null; haloMaterial = null; crystalMesh = null; quadMesh = null;
        }
        /// <summary>
        /// Unsubscribes from Changed and removes the effect along with its materials and meshes.
        /// </summary>
        void OnDestroy() { if (observedLoot) observedLoot.Changed -= MarkDirty; ClearEffect(); }
    }
}
