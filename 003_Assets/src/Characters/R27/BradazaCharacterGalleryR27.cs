/*
 * Shows catalog characters one at a time for visual review. Show replaces the instance at the
 * origin and frames the camera around its posed meshes. OnGUI draws a searchable list on the left
 * and rotation, pause and clip controls on the right.
 */
using System;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    public sealed class BradazaCharacterGalleryR27 : MonoBehaviour
    {
        public BradazaCharacterCatalogR27 catalog;
        public Camera reviewCamera;
        private GameObject instance;
        private BradazaCharacterAnimationsR27 driver;
        private int selected;
        private string query = "";
        private Vector2 listScroll, clipScroll;
        private bool paused, rotate;

        private void Start() => Show(0);
        /// <summary>
        /// Spins the instance at 20 degrees per second while rotation is on.
        /// </summary>
        private void Update() { if (rotate && instance != null) instance.transform.Rotate(Vector3.up, 20 * Time.deltaTime); }

        private void Show(int index)
        {
            if (catalog == null || catalog.entries == null || catalog.entries.Length == 0) return;
            selected = Mathf.Clamp(index, 0, catalog.entries.Length - 1);
            // The old instance is deactivated first because Destroy only takes effect at the end
            // of the frame.
            if (instance != null) { instance.SetActive(false); Destroy(instance); }
            var entry = catalog.entries[selected];
            instance = Instantiate(entry.modelPrefab, Vector3.zero, Quaternion.identity);
            driver = instance.GetComponentInChildren<BradazaCharacterAnimationsR27>();
            paused = false;
            var height = entry.definition.controllerHeight;
            // The bounds start as a point at half the controller height, so an entry with no
            // enabled skinned mesh still gets framed, at the minimum distance and size.
            var bounds = new Bounds(Vector3.up * height * .5f, Vector3.zero);
            foreach (var renderer in instance.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!renderer.enabled) continue;
                var baked = new Mesh();
                try
                {
                    // Baking captures the current pose. Each vertex is moved into world space
                    // before it widens the bounds, and the temporary mesh is destroyed even if
                    // baking throws.
                    renderer.BakeMesh(baked);
                    foreach (var vertex in baked.vertices) bounds.Encapsulate(renderer.transform.TransformPoint(vertex));
                }
                finally { Destroy(baked); }
            }
            if (reviewCamera != null)
            {
                var maximum = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z));
                var center = bounds.center;
                // The distance is four times the largest extent, at least 4, along a fixed
                // diagonal; the orthographic size is 1.35 times that extent, at least 1.3. An
                // extent of 1.2 gives a distance of 4.8 and a size of 1.62.
                reviewCamera.transform.position = center + new Vector3(1.4f, .6f, 2f).normalized * Mathf.Max(4f, maximum * 4f);
                reviewCamera.transform.LookAt(center);
                reviewCamera.orthographicSize = Mathf.Max(1.3f, maximum * 1.35f);
            }
        }

        private void OnGUI()
        {
            if (catalog == null || catalog.entries == null || catalog.entries.Length == 0) return;
            GUILayout.BeginArea(new Rect(12, 12, 250, Screen.height - 24), GUI.skin.box);
            GUILayout.Label("BRADAZA - KARAKTER INCELEME");
            GUILayout.Label(catalog.entries.Length + " karakter / gorunum");
            query = GUILayout.TextField(query);
            listScroll = GUILayout.BeginScrollView(listScroll);
            for (var i = 0; i < catalog.entries.Length; i++)
            {
                var entry = catalog.entries[i];
                // The filter is a case-insensitive substring match on id and name together.
                // Buttons keep the catalog index, so Show gets the right entry even when the list
                // is filtered.
                if (!string.IsNullOrEmpty(query) && (entry.id + " " + entry.displayName).IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (GUILayout.Button(entry.id + "  " + entry.displayName)) Show(i);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            GUILayout.BeginArea(new Rect(Screen.width - 290, 12, 278, Screen.height - 24), GUI.skin.box);
            var current = catalog.entries[selected];
            GUILayout.Label(current.displayName);
            rotate = GUILayout.Toggle(rotate, "Karakteri dondur");
            var wantsPause = GUILayout.Toggle(paused, "Animasyonu duraklat");
            // The driver is told only when the toggle actually changes.
            if (wantsPause != paused) { paused = wantsPause; driver?.Pause(paused); }
            if (driver != null && driver.Clips != null)
            {
                GUILayout.Label(driver.Clips.Length + " hareket");
                clipScroll = GUILayout.BeginScrollView(clipScroll);
                // Playing a clip clears the pause flag, so the toggle matches the running
                // animation.
                foreach (var clip in driver.Clips)
                    if (clip != null && GUILayout.Button(clip.name)) { driver.Play(clip.name, 0, true); paused = false; }
                GUILayout.EndScrollView();
            }
            GUILayout.EndArea();
        }
    }
}
