/*
 * Builds fort visuals in Unity from three meshes and a set of tinted materials, all loaded from
 * Resources under one folder prefix. Load must run before any builder, because the mesh and
 * material fields stay null until then. The builders put together GameObject trees from three
 * helpers: FitMesh stretches a loaded mesh into a target box, Part adds a primitive with its
 * collider removed, and Beam stretches a cube between two points. The instance owns the meshes and
 * materials it creates, and Dispose destroys them, while the GameObjects it builds belong to the
 * caller. Side 0 gets the blue material and any other side gets red.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    public sealed class BradazaMobaFortArtR76217 : IDisposable
    {
        const string Root = "BradazaMobaFortR76217/";
        Mesh wall, tower, bastion;
        /// <summary>
        /// Holds every material that Make creates, so that Dispose can destroy them all.
        /// </summary>
        readonly List<Material> materials = new();
        Material stone, timber, metal, blue, red, rope;
        /// <summary>
        /// These return null until Load has run.
        /// </summary>
        public Material Stone => stone;
        public Material Metal => metal;

        public void Load()
        {
            // ReadMesh throws if an asset is missing or malformed, so a failed Load can leave some
            // meshes set; Dispose still destroys those.
            wall = ReadMesh("Wall"); tower = ReadMesh("Watchtower"); bastion = ReadMesh("Bastion");
            var basis = Resources.Load<Material>(Root + "Surface"); var diffuse = Resources.Load<Texture2D>(Root + "FortDiffuse");
            // Only the surface material and the diffuse texture are required; the timber texture
            // may be missing because Make falls back to a white texture.
            if (basis == null || diffuse == null) throw new InvalidOperationException("Sur materyali/dokusu eksik: " + Root);
            stone = Make(basis, Color.white, diffuse);
            timber = Make(basis, new(.4f, .25f, .13f), Resources.Load<Texture2D>(Root + "Timber"));
            metal = Make(basis, new(.29f, .32f, .35f)); rope = Make(basis, new(.55f, .44f, .25f));
            blue = Make(basis, new(.12f, .64f, .88f)); red = Make(basis, new(.78f, .18f, .12f));
        }
        Material Make(Material basis, Color color, Texture texture = null)
        {
            // Each call copies the base material and then tints it, so every result is a separate
            // asset that is added to the tracked list.
            var result = new Material(basis) { name = "R76217_DefenceMaterial" }; result.SetColor("_BaseColor", color);
            result.SetTexture("_BaseMap", texture != null ? texture : Texture2D.whiteTexture); materials.Add(result); return result;
        }
        public GameObject RampartR76218(Transform parent, float width, float depth, float foundation)
        {
            var go = new GameObject("WAROD_SurBolumu"); go.transform.SetParent(parent, false);
            var pivot = new GameObject("Sur_Yonu").transform; pivot.SetParent(go.transform, false);
            pivot.localRotation = Quaternion.Euler(0, 90, 0);
            // The pivot is turned 90° about Y, so the mesh's z extent (width) runs along the
            // root's x axis and its x extent (depth) runs along z. For example, width 10 and depth
            // 3 give a wall 10 long on x and 3 thick on z.
            FitMesh(pivot, wall, stone, new(depth, 4.4f, width), Vector3.zero);
            // The cube is centred at -foundation/2, so its top is at y=0, where the wall's bottom
            // sits; a foundation of 2 fills y from -2 to 0.
            Part(go.transform, "Arazi temeli", PrimitiveType.Cube, new(0, -foundation * .5f, 0), new(width, foundation, depth), stone);
            return go;
        }
        public GameObject BastionR76218(Transform parent, int side, float width, float depth, float foundation)
        {
            // Every height on this bastion comes from h: the platform is flush with the top and
            // the flag sits above it.
            var go = new GameObject("WAROD_KoseBurcu"); go.transform.SetParent(parent, false); float h = 6f;
            FitMesh(go.transform, bastion, stone, new(width, h, depth), Vector3.zero);
            Part(go.transform, "Arazi temeli", PrimitiveType.Cube, new(0, -foundation * .5f, 0), new(width, foundation, depth), stone);
            // A slab 0.24 thick centred at h-0.12 has its top exactly at h. It is inset by 0.1 on
            // each side.
            Part(go.transform, "Silah platformu", PrimitiveType.Cube, new(0, h - .12f, 0), new(width - .2f, .24f, depth - .2f), stone);
            // The pole sits at 38% of the half-extents toward the +x,-z corner. The Unity cylinder
            // primitive is 2 units tall, so a y scale of 0.8 makes it span h-0.2 to h+1.4.
            Part(go.transform, "Sancak direği", PrimitiveType.Cylinder, new(width * .38f, h + .6f, -depth * .38f), new(.09f, .8f, .09f), timber);
            // The flag is shifted by half its 0.7 width, so its edge ends at the pole's centre.
            Part(go.transform, "Takım sancağı", PrimitiveType.Cube, new(width * .38f - .35f, h + 1f, -depth * .38f), new(.7f, .9f, .055f), side == 0 ? blue : red);
            return go;
        }

        public GameObject Wall(Transform parent, int side)
        {
            var root = new GameObject("WAROD_Sur"); root.transform.SetParent(parent, false);
            var pivot = new GameObject("Sur_Yonu").transform; pivot.SetParent(root.transform, false);
            pivot.localRotation = Quaternion.Euler(0, 90, 0);
            // The same rotated pivot as in the rampart, but with a fixed 7.6-long span, flanked by
            // two bastion meshes at x=±2.8.
            FitMesh(pivot, wall, stone, new(1.8f, 3.4f, 7.6f), Vector3.zero);
            FitMesh(root.transform, bastion, stone, new(2f, 3.4f, 3.8f), new(-2.8f, 0, 0));
            FitMesh(root.transform, bastion, stone, new(2f, 3.4f, 3.8f), new(2.8f, 0, 0));
            Part(root.transform, "Üst platform", PrimitiveType.Cube, new(0, 3.35f, 0), new(7.1f, .28f, 3.5f), stone);
            // i takes only -1 and 1, which mirrors one pole and flag to each end at x=±3.2.
            for (int i = -1; i <= 1; i += 2)
            {
                Part(root.transform, "Sancak direği", PrimitiveType.Cylinder, new(i * 3.2f, 3.9f, 0), new(.09f, 1, .09f), timber);
                Part(root.transform, "Takım sancağı", PrimitiveType.Cube, new(i * 3.2f, 4.4f, .24f), new(.72f, .9f, .055f), side == 0 ? blue : red);
            }
            return root;
        }

        public GameObject Weapon(Transform parent, BradazaMobaFortRulesR76217.Weapon kind, out Transform pivot, out Transform arm, out Transform muzzle)
        {
            // Any other kind throws here, before any GameObject exists.
            if (kind != BradazaMobaFortRulesR76217.Weapon.Archer && kind != BradazaMobaFortRulesR76217.Weapon.Catapult)
                throw new ArgumentOutOfRangeException(nameof(kind));
            var root = new GameObject(kind == BradazaMobaFortRulesR76217.Weapon.Archer ? "WAROD_OkcuKulesi" : "Bradaza_AhsapMancinik");
            // The out parameters are set before the try, so they are definitely assigned on every
            // path, including the rethrow.
            pivot = arm = muzzle = null;
            try
            {
                root.transform.SetParent(parent, false); root.transform.localPosition = Vector3.up * 3.48f;
                pivot = new GameObject("Donus").transform; pivot.SetParent(root.transform, false);
                // Only the catapult has a throwing arm; for the archer it stays null.
                arm = null;
                if (kind == BradazaMobaFortRulesR76217.Weapon.Archer)
                {
                    FitMesh(root.transform, tower, stone, new(2.8f, 4.6f, 2.8f), Vector3.zero);
                    // The pivot sits near the top of the 4.6-tall tower mesh, so the bow turns on
                    // the tower's top.
                    pivot.localPosition = Vector3.up * 4.55f;
                    Part(pivot, "Ahşap yay gövdesi", PrimitiveType.Cube, Vector3.zero, new(1.4f, .15f, .16f), timber);
                    Part(pivot, "Ok yatağı", PrimitiveType.Cube, new(0, 0, .28f), new(.18f, .16f, 1.3f), timber);
                    // Two rope beams run from the bow tips at x=±0.7 to one point 0.35 behind the
                    // centre, which forms the V of the string.
                    Beam(pivot, "Yay kirişi", new(-.7f, 0, 0), new(0, 0, -.35f), .025f, rope);
                    Beam(pivot, "Yay kirişi", new(.7f, 0, 0), new(0, 0, -.35f), .025f, rope);
                }
                else
                {
                    pivot.localPosition = Vector3.up * .35f;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Part(pivot, "Ana kiriş", PrimitiveType.Cube, new(side * .65f, 0, 0), new(.24f, .28f, 2.25f), timber);
                        Beam(pivot, "Üçgen taşıyıcı", new(side * .65f, .1f, -.85f), new(side * .65f, 1.2f, 0), .17f, timber);
                        Beam(pivot, "Üçgen taşıyıcı", new(side * .65f, .1f, .85f), new(side * .65f, 1.2f, 0), .17f, timber);
                        for (int front = -1; front <= 1; front += 2)
                            Part(pivot, "Demir teker", PrimitiveType.Cylinder, new(side * .83f, 0, front * .8f),
                                 new(.65f, .1f, .65f), metal).localRotation = Quaternion.Euler(0, 0, 90);
                    }
                    // The axle spans both frame sides at height 1.2, where the triangular supports
                    // meet.
                    Beam(pivot, "Mil", new(-.85f, 1.2f, 0), new(.85f, 1.2f, 0), .15f, metal);
                    arm = new GameObject("AtisKolu").transform; arm.SetParent(pivot, false);
                    // The arm pivots at axle height and is pre-tilted 35°, so its cup end at
                    // z=-1.5 sits lower than the axle.
                    arm.localPosition = new(0, 1.2f, 0); arm.localRotation = Quaternion.Euler(-35, 0, 0);
                    Part(arm, "Uzun kol", PrimitiveType.Cube, new(0, 0, -.45f), new(.18f, .2f, 2.3f), timber);
                    Part(arm, "Tas yuvasi", PrimitiveType.Sphere, new(0, .1f, -1.5f), new(.7f, .18f, .65f), metal);
                    Part(arm, "Hazir tas", PrimitiveType.Sphere, new(0, .32f, -1.5f), Vector3.one * .5f, stone);
                    Beam(pivot, "Germe ipi", new(-.65f, .1f, -1), new(0, 1.2f, 0), .035f, rope);
                }
                muzzle = new GameObject("AtisNoktasi").transform; muzzle.SetParent(pivot, false);
                // On the catapult the muzzle hangs from the pivot and not from the arm, so it
                // turns with the base but ignores arm rotation. On the archer it sits just ahead
                // of the rail, which ends near z=0.93.
                muzzle.localPosition = kind == BradazaMobaFortRulesR76217.Weapon.Archer ? new(0, .05f, 1) : new(0, 1.5f, .5f);
                return root;
            }
            catch
            {
                // Destroy is deferred to the end of the frame, so the half-built root is
                // deactivated first to keep it from rendering. The out values are cleared before
                // the exception is rethrown.
                root.SetActive(false); UnityEngine.Object.Destroy(root);
                pivot = arm = muzzle = null;
                throw;
            }
        }

        public GameObject Pad(Transform parent, Vector3 point, Quaternion rotation, int side)
        {
            // Position and rotation are set after parenting through a world-space call, so point
            // and rotation are world coordinates.
            var go = new GameObject("Sur_Plani"); go.transform.SetParent(parent, false); go.transform.SetPositionAndRotation(point, rotation);
            var mat = side == 0 ? blue : red;
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                {
                    // Each corner gets an L of two bars: one along x covering 3.1 to 3.9 and one
                    // along z covering 1.2 to 2.0, meeting near (±3.8, ±1.9).
                    Part(go.transform, "Alan köşesi", PrimitiveType.Cube, new(x * 3.5f, .07f, z * 1.9f), new(.8f, .08f, .14f), mat);
                    Part(go.transform, "Alan köşesi", PrimitiveType.Cube, new(x * 3.8f, .07f, z * 1.6f), new(.14f, .08f, .8f), mat);
                }
            return go;
        }
        public GameObject Scaffold(Transform parent)
        {
            var go = new GameObject("Iskele_Insa"); go.transform.SetParent(parent, false);
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                {
                    // The posts are 3.6 tall and centred at 1.8, so they stand from y=0 to 3.6 at
                    // the four corners.
                    Part(go.transform, "İskele direği", PrimitiveType.Cube, new(x * 3.65f, 1.8f, z * 1.95f), new(.13f, 3.6f, .13f), timber);
                    // Each brace runs from low on one post to high on the opposite post on the
                    // same z face. Running both x values crosses two braces into an X on each
                    // face.
                    Beam(go.transform, "Çapraz", new(x * 3.65f, .2f, z * 1.95f), new(-x * 3.65f, 3f, z * 1.95f), .1f, timber);
                }
            return go;
        }

        static Transform FitMesh(Transform parent, Mesh mesh, Material material, Vector3 size, Vector3 bottom)
        {
            var tr = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer)).transform; tr.SetParent(parent, false);
            tr.GetComponent<MeshFilter>().sharedMesh = mesh; tr.GetComponent<MeshRenderer>().sharedMaterial = material;
            // Each axis is scaled separately as target over bounds. Bounds of 2×4×1 fitted to
            // 1.8×3.4×7.6 give a scale of 0.9, 0.85 and 7.6.
            var b = mesh.bounds; var scale = new Vector3(size.x / b.size.x, size.y / b.size.y, size.z / b.size.z);
            // The scaled bottom-centre of the bounds (centre x and z, minimum y) is subtracted, so
            // that point lands exactly on bottom.
            tr.localScale = scale; tr.localPosition = bottom - Vector3.Scale(new Vector3(b.center.x, b.min.y, b.center.z), scale); return tr;
        }
        internal static Transform Part(Transform parent, string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
        {
            var go = GameObject.CreatePrimitive(type); go.name = name; go.transform.SetParent(parent, false);
            go.transform.localPosition = position; go.transform.localScale = scale;
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to keep it out of physics right away.
            var c = go.GetComponent<Collider>(); c.enabled = false; UnityEngine.Object.Destroy(c);
            go.GetComponent<Renderer>().sharedMaterial = material; return go.transform;
        }
        static void Beam(Transform parent, string name, Vector3 from, Vector3 to, float width, Material material)
        {
            // A unit cube is centred at the midpoint and stretched on z to the from–to distance;
            // LookRotation then points that z axis along the segment.
            var t = Part(parent, name, PrimitiveType.Cube, (from + to) * .5f, new(width, width, Vector3.Distance(from, to)), material);
            t.localRotation = Quaternion.LookRotation(to - from);
        }
        static Mesh ReadMesh(string name)
        {
            var asset = Resources.Load<TextAsset>(Root + name);
            if (asset == null) throw new InvalidOperationException("Sur geometrisi eksik: " + name);
            var data = JsonUtility.FromJson<MeshData>(asset.text);
            // The data must be flat xyz triples with matching normals, two uv floats per vertex
            // and triangles in threes. Twelve vertex floats mean 4 vertices, 12 normal floats and
            // 8 uv floats.
            if (data?.vertices == null || data.vertices.Length % 3 != 0 || data.normals == null ||
                data.normals.Length != data.vertices.Length || data.uvs == null ||
                data.uvs.Length != data.vertices.Length / 3 * 2 || data.triangles == null || data.triangles.Length % 3 != 0)
                throw new InvalidOperationException("Sur geometrisi geçersiz: " + name);
            var vertices = new Vector3[data.vertices.Length / 3]; var normals = new Vector3[vertices.Length]; var uv = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]);
                normals[i] = new(data.normals[i * 3], data.normals[i * 3 + 1], data.normals[i * 3 + 2]);
                uv[i] = new(data.uvs[i * 2], data.uvs[i * 2 + 1]);
            }
            // Every index is range-checked before the triangles are assigned to the Mesh.
            foreach (var t in data.triangles) if (t < 0 || t >= vertices.Length) throw new InvalidOperationException("Sur üçgeni geçersiz.");
            var mesh = new Mesh { name = "R76217_" + name, vertices = vertices, normals = normals, uv = uv, triangles = data.triangles };
            // FitMesh relies on these bounds, and the tangents are derived from the normals and
            // uvs set above.
            mesh.RecalculateBounds(); mesh.RecalculateTangents(); return mesh;
        }
        /// <summary>
        /// JsonUtility fills these public fields from JSON keys with the same names.
        /// </summary>
        [Serializable] sealed class MeshData { public float[] vertices, normals, uvs; public int[] triangles; }
        public void Dispose()
        {
            // Meshes and materials are destroyed, but GameObjects built earlier still point at
            // them. Only the mesh fields are nulled here.
            if (wall) UnityEngine.Object.Destroy(wall); if (tower) UnityEngine.Object.Destroy(tower); if (bastion) UnityEngine.Object.Destroy(bastion);
            foreach (var m in materials) if (m) UnityEngine.Object.Destroy(m); materials.Clear(); wall = tower = bastion = null;
        }
    }
}
