/*
 * Draws one of three flat, single-colour-per-shape icons straight into a UI mesh, sized to the
 * graphic's rect. OnPopulateMesh picks a shape set by Kind ("bag", "gear", or anything else), then
 * builds it from Polygon and Quad calls that use coordinates normalised to 0–1 within the rect.
 * Quad only turns two corners into a four-point Polygon. Polygon maps each point into the rect and
 * fans triangles from the first point.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Loot.R36
{
public sealed class BradazaInventoryShortcutIconR402 : MaskableGraphic
{
    public string Kind;
    /// <summary>
    /// Rebuilds the whole mesh on every call. Kind is a plain field, so assigning it does not mark
    /// the graphic dirty by itself. Shapes added later produce later triangles and paint over
    /// earlier ones, which is how the light and dark details sit on top of the base outline.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = rectTransform.rect;
        var shade = new Color(0.85f, 0.67f, 0.35f, 1);
        var light = new Color(0.98f, 0.87f, 0.55f, 1);
        var dark = new Color(0.2f, 0.25f, 0.28f, 1);
        // Uses ordinal string equality, so null, different casing or any unknown value falls
        // through to the last branch.
        if (Kind == "bag")
        {
            Polygon(vh, r, shade, new Vector2(.17f, .37f), new Vector2(.28f, .74f),
                new Vector2(.72f, .74f), new Vector2(.83f, .37f), new Vector2(.69f, .13f),
                new Vector2(.31f, .13f));
            Quad(vh, r, light, .31f, .69f, .69f, .79f);
            Quad(vh, r, light, .31f, .79f, .38f, .91f);
            Quad(vh, r, light, .62f, .79f, .69f, .91f);
            Quad(vh, r, dark, .44f, .53f, .56f, .65f);
            Quad(vh, r, dark, .29f, .33f, .71f, .37f);
        }
        else if (Kind == "gear")
        {
            Polygon(vh, r, shade, new Vector2(.12f, .73f), new Vector2(.58f, .77f),
                new Vector2(.7f, .62f), new Vector2(.64f, .3f), new Vector2(.43f, .11f),
                new Vector2(.2f, .29f));
            Polygon(vh, r, dark, new Vector2(.23f, .64f), new Vector2(.53f, .67f),
                new Vector2(.59f, .58f), new Vector2(.54f, .34f), new Vector2(.43f, .23f),
                new Vector2(.29f, .35f));
            Polygon(vh, r, light, new Vector2(.63f, .84f), new Vector2(.81f, .94f),
                new Vector2(.86f, .85f), new Vector2(.45f, .35f), new Vector2(.39f, .42f));
            Quad(vh, r, light, .49f, .29f, .72f, .35f);
        }
        else
        {
            Polygon(vh, r, shade, new Vector2(.1f, .42f), new Vector2(.18f, .76f),
                new Vector2(.36f, .86f), new Vector2(.67f, .86f), new Vector2(.82f, .75f),
                new Vector2(.9f, .42f));
            Quad(vh, r, dark, .18f, .39f, .82f, .57f);
            Quad(vh, r, shade, .15f, .17f, .85f, .43f);
            Quad(vh, r, light, .22f, .39f, .29f, .75f);
            Quad(vh, r, light, .71f, .39f, .78f, .75f);
            Quad(vh, r, dark, .46f, .26f, .54f, .39f);
        }
    }
    /// <summary>
    /// Each point is scaled into the rect: with r.x = -50 and width 100, p.x = .17 maps to x = -33.
    /// Fanning from the first vertex only triangulates convex outlines correctly. Fewer than three
    /// points add vertices but no triangles. UVs are all zero because the shapes are flat-coloured.
    /// </summary>
    static void Polygon(VertexHelper vh, Rect r, Color shade, params Vector2[] points)
    {
        int start = vh.currentVertCount;
        foreach (Vector2 p in points)
            vh.AddVert(new Vector3(r.x + p.x * r.width, r.y + p.y * r.height), shade, Vector2.zero);
        for (int i = 1; i < points.Length - 1; i++) vh.AddTriangle(start, start + i, start + i + 1);
    }
    /// <summary>
    /// The corners run (x1,y1), (x1,y2), (x2,y2), (x2,y1) around the rectangle, so the fan yields
    /// exactly two triangles covering it.
    /// </summary>
    static void Quad(VertexHelper vh, Rect r, Color shade, float x1, float y1, float x2, float y2)
    {
        Polygon(vh, r, shade, new Vector2(x1, y1), new Vector2(x1, y2),
            new Vector2(x2, y2), new Vector2(x2, y1));
    }
}
}
