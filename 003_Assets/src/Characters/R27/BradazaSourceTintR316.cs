/*
 * Tints every colour slot on a character's renderers through property blocks, blending from white
 * to a requested colour with fade-in, hold and fade-out. Several owners can hold requests at once,
 * one each, and the most recently added request is the one drawn. When none remain the surfaces
 * are painted back to their original colours and the component removes itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(260)]
    public sealed class BradazaSourceTintR316 : MonoBehaviour
    {
        sealed class Request { public int owner; public Color color; public float start, fadeIn, hold, fadeOut; }
        /// <summary>
        /// One entry per renderer material slot that has a colour property, with the colour it
        /// started with.
        /// </summary>
        sealed class Surface { public Renderer renderer; public int slot, property; public Color original; }
        readonly List<Surface> surfaces = new List<Surface>();
        readonly List<Request> requests = new List<Request>();
        MaterialPropertyBlock block;
        bool initialized;

        void Awake() { InitializeSurfaces(); }

        void InitializeSurfaces()
        {
            if (initialized) return;
            block = new MaterialPropertyBlock(); surfaces.Clear();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            for (int index = 0; index < renderer.sharedMaterials.Length; index++)
            {
                Material material = renderer.sharedMaterials[index];
                if (material == null) continue;
                // _BaseColor wins over _Color; slots with neither are skipped.
                string name = material.HasProperty("_BaseColor") ? "_BaseColor" : material.HasProperty("_Color") ? "_Color" : null;
                if (name == null) continue;
                int property = Shader.PropertyToID(name); block.Clear(); renderer.GetPropertyBlock(block, index);
                // The starting colour comes from an existing block override, falling back to the
                // material when the block reports all zeros.
                Color original = block.GetColor(property); if (original == default) original = material.GetColor(property);
                surfaces.Add(new Surface { renderer = renderer, slot = index, property = property, original = original });
            }
            initialized = true;
        }

        // R31: Aktörler runtime'da shader/material üretmez; yalnız kaynak MaterialPropertyBlock okunup geri yazılır.
        public void Apply(int owner, Color color, float[] times)
        {
            InitializeSurfaces();
            // Replacing an owner's request moves it to the end, making it the active one.
            requests.RemoveAll(x => x.owner == owner);
            // Each timing value is optional by index, defaulting to 0.05 fade-in, 1 hold and 0.1
            // fade-out.
            requests.Add(new Request { owner = owner, color = color, start = Time.time, fadeIn = times != null && times.Length > 0 ? times[0] : .05f, hold = times != null && times.Length > 1 ? times[1] : 1f, fadeOut = times != null && times.Length > 2 ? times[2] : .1f });
        }
        public bool Has(int owner) { return requests.Exists(x => x.owner == owner); }
        public void Remove(int owner) { requests.RemoveAll(x => x.owner == owner); if (requests.Count == 0) { Paint(Color.white); Destroy(this); } }
        void LateUpdate()
        {
            // Drops requests whose total duration has passed.
            requests.RemoveAll(x => Time.time > x.start + x.fadeIn + x.hold + x.fadeOut);
            if (requests.Count == 0) { Paint(Color.white); Destroy(this); return; }
            Request request = requests[requests.Count - 1];
            float age = Time.time - request.start;
            // With 0.05, 1 and 0.1 at age 1.1, strength is 1 − (1.1 − 1.05) / 0.1 = 0.5; the 0.001
            // floor prevents division by zero.
            float strength = age < request.fadeIn ? Mathf.Clamp01(age / Mathf.Max(.001f, request.fadeIn)) :
                age > request.fadeIn + request.hold ? 1f - Mathf.Clamp01((age - request.fadeIn - request.hold) / Mathf.Max(.001f, request.fadeOut)) : 1f;
            Paint(Color.Lerp(Color.white, request.color, strength));
        }
        void Paint(Color tint)
        {
            // Does nothing before InitializeSurfaces has created the block.
            if (block == null) return;
            foreach (Surface surface in surfaces)
            {
                if (surface.renderer == null) continue;
                block.Clear(); surface.renderer.GetPropertyBlock(block, surface.slot);
                // Multiplies the original by the tint but keeps its alpha, so white gives back the
                // original colour.
                Color color = surface.original * tint; color.a = surface.original.a;
                block.SetColor(surface.property, color); surface.renderer.SetPropertyBlock(block, surface.slot);
            }
        }
        void OnDisable() { Paint(Color.white); }
        void OnDestroy() { Paint(Color.white); }
    }
}
