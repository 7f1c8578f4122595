/*
 * Builds a small chest out of four cube primitives that share two generated materials, and puts a
 * button on the given overlay canvas that follows the chest on screen. Initialize must run first,
 * because LateUpdate does nothing until the canvas and marker are set. Clicking the button
 * suppresses clicks and then calls the supplied callback. On destroy, the button and both
 * materials are removed.
 */
using System;
using Bradaza.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Loot.R36
{
public sealed class BradazaLootWorldChestR36 : MonoBehaviour
{
    RectTransform canvas, marker;
    Material wood, metal;

    public void Initialize(RectTransform overlay, Font font, Action open)
    {
        canvas = overlay;
        // Tries the URP Lit shader first, then Standard, then Unlit/Color. If none of them is
        // found, no cubes are built, but the button is still created.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
        if (shader != null)
        {
            wood = new Material(shader); metal = new Material(shader);
            SetColor(wood, new Color(.22f, .12f, .07f)); SetColor(metal, new Color(.53f, .63f, .69f));
            Piece("ChestBody", new Vector3(0, .22f, 0), new Vector3(.70f, .44f, .48f), wood);
            Piece("ChestLid", new Vector3(0, .48f, 0), new Vector3(.74f, .12f, .52f), wood);
            Piece("BandLeft", new Vector3(-.23f, .28f, 0), new Vector3(.06f, .54f, .53f), metal);
            Piece("BandRight", new Vector3(.23f, .28f, 0), new Vector3(.06f, .54f, .53f), metal);
        }
        var go = new GameObject("R36_Chest_Open", typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(canvas, false);
        marker = go.GetComponent<RectTransform>();
        marker.anchorMin = marker.anchorMax = new Vector2(.5f, .5f); marker.sizeDelta = new Vector2(105, 30);
        go.GetComponent<Image>().color = new Color(.06f, .12f, .17f, .94f);
        // Click suppression runs before the callback, so it is already in effect while the open
        // action runs.
        go.GetComponent<Button>().onClick.AddListener(() => { BradazaPointerUtility.SuppressClicks(); open(); });

        var art = new GameObject("Chest Art", typeof(RectTransform), typeof(Image)); art.transform.SetParent(marker, false);
        var artRt = art.GetComponent<RectTransform>(); artRt.anchorMin = artRt.anchorMax = new Vector2(0, .5f); artRt.anchoredPosition = new Vector2(18, 0); artRt.sizeDelta = new Vector2(30, 30);
        var image = art.GetComponent<Image>(); image.sprite = BradazaLootArtR39.Load("chest"); image.preserveAspect = true; image.raycastTarget = false;
        var text = new GameObject("Label", typeof(RectTransform), typeof(Text)).transform; text.SetParent(marker, false);
        // The label stretches across the whole marker, with a 30-pixel left inset. The icon sits
        // centred at x 18 and is 30 wide, so it covers roughly 3 to 33 on the left.
        var rt = (RectTransform)text; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = new Vector2(30, 0); rt.offsetMax = Vector2.zero;
        var label = ((RectTransform)text).GetComponent<Text>(); label.font = font; label.text = "Kutuyu aç"; label.fontSize = 13; label.alignment = TextAnchor.MiddleCenter; label.color = new Color(.8f, .9f, 1f); label.raycastTarget = false;
    }

    void Piece(string name, Vector3 position, Vector3 scale, Material material)
    {
        var piece = GameObject.CreatePrimitive(PrimitiveType.Cube); piece.name = name; piece.transform.SetParent(transform, false);
        piece.transform.localPosition = position; piece.transform.localScale = scale;
        // Destroy only takes effect at the end of the frame, so the collider is disabled first.
        // That stops it from being hit for the rest of the current frame.
        var collider = piece.GetComponent<Collider>(); if (collider != null) { collider.enabled = false; Destroy(collider); }
        piece.GetComponent<Renderer>().sharedMaterial = material;
    }

    /// <summary>
    /// URP Lit takes its tint from _BaseColor, while Standard and Unlit/Color use the main color
    /// property.
    /// </summary>
    static void SetColor(Material material, Color color) { if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color); else material.color = color; }

    void LateUpdate()
    {
        if (marker == null || canvas == null) return;
        var camera = Camera.main; if (camera == null) { marker.gameObject.SetActive(false); return; }
        // The anchor point is 0.8 units above the chest pivot, just above the lid top at 0.54
        // local height.
        Vector3 point = camera.WorldToScreenPoint(transform.position + Vector3.up * .8f);
        // A z value of zero or less means the point is behind the camera, so the marker is hidden
        // even when x and y land inside the screen.
        bool visible = point.z > 0 && point.x >= 0 && point.x <= Screen.width && point.y >= 0 && point.y <= Screen.height;
        marker.gameObject.SetActive(visible);
        // Passing a null camera is what a Screen Space Overlay canvas needs for the conversion.
        if (visible && RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, point, null, out var local)) marker.anchoredPosition = local;
    }

    void OnDestroy()
    {
        // The marker is parented to the canvas, not to this object, so it would not be destroyed
        // along with the chest.
        if (marker != null) Destroy(marker.gameObject);
        if (wood != null) Destroy(wood);
        if (metal != null) Destroy(metal);
    }
}
}
