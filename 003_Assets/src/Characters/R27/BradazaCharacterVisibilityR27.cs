/*
 * Each frame after animation, enables or disables renderers according to the visibility values of
 * their ancestor bones.
 */
using System;
using Bradaza.Combat;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Characters.R27 {
public sealed class BradazaCharacterVisibilityR27 : MonoBehaviour {
    [Serializable]
    public sealed class Link { public Renderer renderer; public BradazaBoneVisibilityR27[] ancestors; public bool defaultVisible = true; }
    [SerializeField] private Link[] links;
    public void Configure(Link[] value) { links = value; }
    private void LateUpdate() { Apply(); }
    public void Apply() {
        if (links == null) return;
        foreach (var c in links) {
            if (c.renderer == null) continue;
            bool visible = c.defaultVisible;
            if (c.ancestors != null)
                foreach (var a in c.ancestors) if (a != null && a.visibility < .5f) { visible = false; break; }
            c.renderer.enabled = visible;
        }
    }
}
}
