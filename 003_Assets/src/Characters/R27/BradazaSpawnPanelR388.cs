/*
 * Adds one monster-spawn panel to a single named world scene after it loads, and shows it with F8
 * (Esc closes it). While the panel is open it pauses the game by setting timeScale to zero and
 * frees the cursor, then restores both when it closes. OnGUI draws a code field and a list taken
 * from a JSON index that Awake reads. A request turns a code or id into an index entry and checks
 * the live-spawn cap. A coroutine then loads the spawn asset asynchronously, finds free flat
 * ground near the player, and builds an inactive owner object holding the prefab before activating
 * it. The busy flag blocks new requests and panel toggling while a load is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Bradaza.Characters.R27
{
    // RoR388.1 — F8 ile açılan canavar çağırma paneli.
    [DefaultExecutionOrder(-10000)]
    public sealed class BradazaSpawnPanelR388 : MonoBehaviour
    {
        /// <summary>
        /// Only a scene loaded under exactly this name gets a panel.
        /// </summary>
        private const string World = "Bradaza_LargeWorld_R26_AcikDunya 1";
        private const int Limit = 12;
        /// <summary>
        /// Owner objects this panel created; entries turn null if something else destroys them, so
        /// they are pruned before counting.
        /// </summary>
        private readonly List<GameObject> spawned = new List<GameObject>();
        private BradazaSpawnIndexR388 index;
        /// <summary>
        /// busy is true for the whole Spawn coroutine; focus asks the next OnGUI pass to focus the
        /// code field once.
        /// </summary>
        private bool open, busy, focus;
        /// <summary>
        /// These three values are captured on open and written back on close, so closing returns
        /// the game to whatever pause and cursor state it had before.
        /// </summary>
        private float previousTime;
        private bool previousCursor;
        private CursorLockMode previousLock;
        private Vector2 scroll;
        private string code = "";
        private string status = "Kod yaz veya listeden sec.";
        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even if Boot runs more
        /// than once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() { SceneManager.sceneLoaded -= Loaded; SceneManager.sceneLoaded += Loaded; }
        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != World) return;
            // Inactive children are searched too, so a panel already placed in the scene or added
            // on an earlier load stops a duplicate.
            foreach (var root in scene.GetRootGameObjects()) if (root.GetComponentInChildren<BradazaSpawnPanelR388>(true) != null) return;
            var owner = new GameObject("Bradaza_Cagirma_Paneli_R388");
            // Without this move the owner would belong to the active scene rather than the loaded
            // one, and would not unload with it.
            SceneManager.MoveGameObjectToScene(owner, scene);
            owner.AddComponent<BradazaSpawnPanelR388>();
        }
        private void Awake()
        {
            var asset = Resources.Load<TextAsset>("BradazaSpawnsR388/Index");
            // If the resource is missing, index stays null: the list is empty and Request returns
            // without doing anything.
            if (asset != null) index = JsonUtility.FromJson<BradazaSpawnIndexR388>(asset.text);
        }
        private void Update()
        {
            if (open) BradazaPointerUtility.SuppressClicks();
            var keyboard = Keyboard.current; if (keyboard == null) return;
            // Toggling is refused while a hero selection screen is up or a spawn is loading.
            if (keyboard.f8Key.wasPressedThisFrame && HeroSelectionScreen.ActiveScreen == null && !busy) SetOpen(!open);
            if (open && keyboard.escapeKey.wasPressedThisFrame && !busy) SetOpen(false);
        }
        private void SetOpen(bool value)
        {
            // This guard matters on a repeated open: without it, a second open would save the
            // paused timeScale of 0 as the value to restore.
            if (open == value) return;
            BradazaPointerUtility.SuppressClicks(); open = value;
            if (open)
            {
                previousTime = Time.timeScale; previousCursor = Cursor.visible; previousLock = Cursor.lockState;
                Time.timeScale = 0; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; focus = true;
            }
            else { Time.timeScale = previousTime; Cursor.lockState = previousLock; Cursor.visible = previousCursor; }
        }
        private void OnGUI()
        {
            if (!open) return;
            var oldEnabled = GUI.enabled;
            // The panel is 430x480 but shrinks to keep 10 px margins; on a 400 px wide screen w
            // becomes 380 and the area starts at x = 10.
            float w = Mathf.Min(430, Screen.width - 20), h = Mathf.Min(480, Screen.height - 20);
            GUILayout.BeginArea(new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h), GUI.skin.box);
            GUILayout.Label("CANAVAR CAGIR  ·  F8 / Esc");
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("BradazaSpawnCodeR388");
            code = GUILayout.TextField(code, 16);
            GUI.enabled = !busy;
            if (GUILayout.Button("Cagir", GUILayout.Width(70))) Request(code);
            GUILayout.EndHorizontal();
            if (focus) { GUI.FocusControl("BradazaSpawnCodeR388"); focus = false; }
            // Enter submits from anywhere in the panel; Use consumes the event so later controls
            // don't also handle it.
            if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && !busy) { Request(code); Event.current.Use(); }
            GUILayout.Label(status);
            scroll = GUILayout.BeginScrollView(scroll);
            if (index != null && index.entries != null)
                foreach (var entry in index.entries)
                    if (GUILayout.Button(entry.code.ToString("000") + "  ·  " + entry.title)) Request(entry.code.ToString());
            GUILayout.EndScrollView();
            if (GUILayout.Button("Cagirdiklarimi temizle"))
            {
                foreach (var go in spawned) if (go != null) Destroy(go);
                spawned.Clear(); status = "Cagrilan canavarlar temizlendi.";
            }
            GUI.enabled = oldEnabled; GUILayout.EndArea();
        }
        private void Request(string value)
        {
            if (busy || index == null || index.entries == null) return;
            // When the text isn't a number, number stays 0; Array.Find returns the first entry
            // whose code equals it or whose id matches the trimmed text ignoring case.
            int number; int.TryParse(value.Trim(), out number);
            var entry = Array.Find(index.entries, e => e.code == number || string.Equals(e.id, value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (entry == null) { status = "Kod bulunamadi. Listeden sec."; return; }
            spawned.RemoveAll(go => go == null);
            if (spawned.Count >= Limit) { status = "En fazla 12 canavar. Once cagirdiklarini temizle."; return; }
            StartCoroutine(Spawn(entry));
        }
        private IEnumerator Spawn(BradazaSpawnEntryR388 entry)
        {
            // Setting busy before the first yield keeps the GUI and Update from starting another
            // spawn during the load frames.
            busy = true; status = entry.title + " yukleniyor...";
            // C# forbids yield return inside a try that has a catch, so only starting the load is
            // guarded and the wait happens outside.
            ResourceRequest load; try { load = Resources.LoadAsync<BradazaSpawnAssetR388>(entry.resource); }
            catch (Exception ex) { busy = false; status = ex.Message; yield break; }
            if (load == null) { busy = false; status = "Yukleme baslatilamadi."; yield break; }
            yield return load;
            var asset = load.asset as BradazaSpawnAssetR388; var player = UnityEngine.Object.FindAnyObjectByType<PlayerMotor>();
            if (asset == null || asset.prefab == null || player == null) { busy = false; status = "Canavar modeli veya oyuncu bulunamadi."; yield break; }
            var controller = asset.prefab.GetComponent<CharacterController>();
            // Fallback sizes of radius 0.7 and height 2 are used when the prefab has no
            // CharacterController.
            float radius = controller != null ? controller.radius : 0.7f, height = controller != null ? controller.height : 2f;
            Vector3 point;
            if (!FindGround(player.transform, radius, height, out point)) { busy = false; status = "Yakininda bos ve duz zemin bulunamadi."; yield break; }
            GameObject owner = null;
            try
            {
                owner = new GameObject("Cagrilan_" + entry.id); owner.SetActive(false);
                owner.transform.position = point;
                SceneManager.MoveGameObjectToScene(owner, player.gameObject.scene);
                var visual = UnityEngine.Object.Instantiate(asset.prefab, owner.transform, false);
                visual.transform.localPosition = Vector3.zero;
                var brain = visual.GetComponent<BradazaCharacterNpcR27>();
                var life = owner.AddComponent<BradazaSpawnLifeR388>();
                if (brain != null && asset.definition != null)
                {
                    // The definition is cloned so that forcing aggression, vision 12 and leash 30
                    // leaves the shared asset untouched; the life component destroys the clone
                    // along with the owner.
                    life.definition = UnityEngine.Object.Instantiate(asset.definition);
                    life.definition.hideFlags = HideFlags.DontSave; life.definition.aggressive = true;
                    life.definition.visionRange = 12f; life.definition.leashRange = 30f;
                    brain.Configure(life.definition, visual.GetComponentInChildren<BradazaCharacterAnimationsR27>(true));
                }
                spawned.Add(owner); owner.SetActive(true);
                status = entry.code + " · " + entry.title + " cagrildi."; SetOpen(false);
            }
            catch (Exception ex) { if (owner != null) Destroy(owner); status = "Cagrilamadi: " + ex.Message; }
            finally { busy = false; }
        }
        /// <summary>
        /// Tries 16 candidate points. Spokes 0–7 point in 45° steps from the flattened player
        /// forward at distance max(11, radius + 5), and spokes 8–15 use the same directions 5 units
        /// farther out. With radius 0.7 the two rings lie at 11 and 16.
        /// </summary>
        private static bool FindGround(Transform player, float radius, float height, out Vector3 point)
        {
            point = Vector3.zero;
            // If the player faces straight up or down, the flattened vector is near zero, so world
            // forward is used instead.
            Vector3 forward = player.forward; forward.y = 0; if (forward.sqrMagnitude < .01f) forward = Vector3.forward; forward.Normalize();
            // Height is at least twice the radius so the capsule's two end points never cross.
            radius = Mathf.Max(.3f, radius); height = Mathf.Max(radius * 2, height);
            for (int spoke = 0; spoke < 16; spoke++)
            {
                Vector3 direction = Quaternion.Euler(0, (spoke % 8) * 45f, 0) * forward;
                // Each ray starts 60 above the probe point and is 140 long, so it spans from 60
                // above to 80 below the player's height, on all layers, ignoring triggers.
                var hits = Physics.RaycastAll(player.position + direction * (Mathf.Max(11f, radius + 5f) + (spoke / 8) * 5f) + Vector3.up * 60f, Vector3.down, 140f, ~0, QueryTriggerInteraction.Ignore);
                // Sorting by distance tries the highest surface first.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in hits)
                {
                    // normal.y below 0.8 rejects slopes steeper than about 37°; combatant
                    // colliders are never used as ground.
                    if (hit.collider == null || hit.normal.y < .8f || hit.collider.GetComponentInParent<Combatant>() != null) continue;
                    if (Mathf.Abs(hit.point.y - player.position.y) > 6f) continue;
                    // The 0.12 lift keeps the capsule test from touching the ground it stands on.
                    Vector3 bottom = hit.point + Vector3.up * .12f;
                    // Any overlap in the body-sized capsule above the point rejects it and moves
                    // on to the next hit.
                    if (Physics.CheckCapsule(bottom + Vector3.up * radius, bottom + Vector3.up * (height - radius), radius, ~0, QueryTriggerInteraction.Ignore)) continue;
                    point = bottom; return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Disabling or destroying the panel while it is open still restores the time scale and the
        /// cursor.
        /// </summary>
        private void OnDisable() { if (open) SetOpen(false); }
        private void OnDestroy() { if (open) SetOpen(false); }
    }

    /// <summary>
    /// Lives on each spawned owner and destroys the cloned definition when the owner is destroyed.
    /// </summary>
    public sealed class BradazaSpawnLifeR388 : MonoBehaviour
    {
        public BradazaCharacterDefinitionR27 definition;
        private void OnDestroy() { if (definition != null) Destroy(definition); }
    }
}
