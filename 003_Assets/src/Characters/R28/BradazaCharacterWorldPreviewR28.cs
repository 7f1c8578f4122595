/*
 * Shows world preview models only near the player and draws their titles on screen. Every 0.35 s
 * of unscaled time, Update finds the player if unset, caches the main camera and toggles each
 * model by horizontal distance. OnGUI then labels active models within the shorter name distance.
 * Disabling the component re-activates every model.
 */
using System;
using UnityEngine;

namespace Bradaza.Characters.R28 {
[DisallowMultipleComponent]
public sealed class BradazaCharacterWorldPreviewR28 : MonoBehaviour {
    [Serializable] public sealed class Entry { public GameObject model; public string title; public float labelHeight = 2.5f; }
    [SerializeField] private Entry[] entries = new Entry[0];
    [SerializeField, Min(20f)] private float visibleDistance = 110f;
    [SerializeField, Min(5f)] private float nameDistance = 38f;
    [SerializeField] private Transform player;
    private Camera view;
    private GUIStyle label;
    private float nextUpdate;
    public void Configure(Transform target, Entry[] models) { player = target; entries = models; }
    private void Update() {
        if (Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + .35f;
        if (player == null) { var hero = GameObject.Find("Bradaza_Player"); if (hero != null) player = hero.transform; }
        view = Camera.main;
        if (player == null || entries == null) return;
        // Squared distances are compared on the XZ plane. For example, with 110 the limit is
        // 12100, so a model 100 across and 50 above still counts as in range.
        float max = visibleDistance * visibleDistance;
        foreach (var e in entries) {
            if (e == null || e.model == null) continue;
            Vector3 d = e.model.transform.position - player.position; d.y = 0f;
            bool on = d.sqrMagnitude <= max;
            if (e.model.activeSelf != on) e.model.SetActive(on);
        }
    }
    private void OnGUI() {
        // Draws only on Repaint events and needs the camera that Update caches, so no labels
        // appear before the first Update.
        if (Event.current.type != EventType.Repaint || view == null || entries == null) return;
        if (label == null) { label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }; label.normal.textColor = Color.white; }
        // Font size scales with screen height. For example, 1080/70 rounds to 15, and the result
        // is clamped to 12–18.
        label.fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 70f), 12, 18);
        Vector3 origin = player != null ? player.position : view.transform.position;
        Color old = GUI.color;
        foreach (var e in entries) {
            if (e == null || e.model == null || !e.model.activeInHierarchy) continue;
            Vector3 p = e.model.transform.position;
            Vector3 d = p - origin; d.y = 0f;
            if (d.sqrMagnitude > nameDistance * nameDistance) continue;
            Vector3 s = view.WorldToScreenPoint(p + Vector3.up * e.labelHeight);
            // Skips labels behind the camera (z ≤ 0) or off screen. The rect's y is flipped
            // because GUI coordinates start at the top.
            if (s.z <= 0f || s.x < 0f || s.x > Screen.width || s.y < 0f || s.y > Screen.height) continue;
            Rect r = new Rect(s.x - 130f, Screen.height - s.y - 14f, 260f, 26f);
            GUI.color = new Color(0f, 0f, 0f, .9f); GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), e.title, label);
            GUI.color = new Color(1f, .89f, .59f, 1f); GUI.Label(r, e.title, label);
        }
        GUI.color = old;
    }
    private void OnDisable() { if (entries != null) foreach (var e in entries) if (e != null && e.model != null) e.model.SetActive(true); }
}
}
