/*
 * Draws a ground-hugging preview of an ability area in the object's local space: a looped line
 * along the area outline, plus a translucent filled fan mesh. Configure must run first; it builds
 * the renderers, the mesh and the triangle list. Show then positions and tints the preview, and at
 * most every 0.1 seconds of unscaled time it projects each outline point and the centre onto the
 * ground below them.
 */
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Combat.R40
{
    public sealed class BradazaAreaPreviewR40 : MonoBehaviour
    {
        BradazaAreaSpecR40 spec;
        Vector3[] outline;
        Vector3[] verts;
        Mesh mesh;
        LineRenderer line;
        MeshRenderer fill;
        Transform ignore;
        float nextGround;
        bool built;

        public void Configure(BradazaAreaSpecR40 value, Transform caster)
        {
            spec = value; ignore = caster; outline = BradazaAreaR40.Outline(spec);
            // Slot 0 is the fan centre and slots 1..n hold the outline points, so the vertex and
            // colour arrays are one longer than the outline.
            verts = new Vector3[outline.Length + 1];
            colors = new Color[verts.Length];
            var material = Resources.Load<Material>("BradazaHeroRoomR40/AreaMaterial");
            line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false; line.loop = true; line.positionCount = outline.Length;
            line.widthMultiplier = 0.09f; line.sharedMaterial = material;
            var fillObject = new GameObject("Alan"); fillObject.transform.SetParent(transform, false);
            fill = fillObject.AddComponent<MeshRenderer>(); fill.sharedMaterial = material;
            mesh = new Mesh { name = "R40_Alan" }; mesh.MarkDynamic();
            fillObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var triangles = new int[outline.Length * 3];
            // Triangle i joins the centre to outline points i and i+1, and the last one wraps back
            // to the first. With 4 points this gives (0,1,2), (0,2,3), (0,3,4) and (0,4,1).
            for (int i = 0; i < outline.Length; i++) { triangles[i * 3] = 0; triangles[i * 3 + 1] = i + 1; triangles[i * 3 + 2] = (i + 1) % outline.Length + 1; }
            mesh.vertices = verts; mesh.triangles = triangles; built = true;
        }

        public void Show(Vector3 center, Vector3 direction, bool valid, bool visible)
        {
            if (!built) return;
            // Returns before Configure has run. Hiding deactivates the whole object, including the
            // fill child.
            gameObject.SetActive(visible); if (!visible) return;
            transform.position = center;
            direction.y = 0f;
            // The direction is flattened to the horizontal. A near-zero direction keeps the
            // previous rotation rather than feeding LookRotation a zero vector.
            if (direction.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(direction);
            var color = valid ? new Color(0.12f, 0.9f, 0.91f, 0.95f) : new Color(1f, 0.22f, 0.12f, 0.95f);
            line.startColor = line.endColor = color;
            // Fill colours use the line tint at alpha 0.13 and are rewritten only on the first
            // call or when validity flips.
            if (!colored || lastValid != valid) { colored = true; lastValid = valid; color.a = 0.13f; for (int i = 0; i < colors.Length; i++) colors[i] = color; mesh.colors = colors; }
            if (Time.unscaledTime < nextGround) return;
            nextGround = Time.unscaledTime + 0.1f;
            for (int i = 0; i < outline.Length; i++) verts[i + 1] = Terrain(outline[i]);
            // For a line-shaped area the fan centre sits halfway along its length, so length 6
            // puts it at local z 3.
            var centre = Vector3.zero; if (spec.kind == BradazaAreaKindR40.Line) centre.z = spec.length * 0.5f; verts[0] = Terrain(centre);
            for (int i = 0; i < outline.Length; i++) line.SetPosition(i, verts[i + 1]);
            mesh.vertices = verts; mesh.RecalculateBounds();
        }

        Vector3 Terrain(Vector3 local)
        {
            var world = transform.TransformPoint(local);
            // Casts down from 80 units above the point and passes the caster so it is not hit. The
            // result sits 0.055 above the hit, or 0.055 above the unprojected point when nothing
            // is hit.
            if (BradazaHeroWorldR31.Ground(new Ray(world + Vector3.up * 80f, Vector3.down), ignore, out var hit))
                world.y = hit.point.y + 0.055f; else world.y += 0.055f;
            return transform.InverseTransformPoint(world);
        }

        void OnDestroy() { if (mesh != null) Destroy(mesh); }
        Color[] colors;
        bool lastValid;
        bool colored;
    }
}
