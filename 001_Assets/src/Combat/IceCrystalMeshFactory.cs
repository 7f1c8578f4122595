/*
 * Builds a procedural crystal mesh from a bottom point, a lower and an upper ring of sides points,
 * and an offset tip. Each side adds a bottom triangle, a wall quad and a top triangle. Every face
 * gets its own copies of its corners, so the normals recalculated at the end are flat per face and
 * the crystal shades as hard facets. For a given side count the shape is always the same, since
 * ring radii come from sin and cos of the index rather than random values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Combat
{
    public static class IceCrystalMeshFactory
    {
        public static Mesh CreateFacetedCrystalMesh(int sides = 7)
        {
            // Values outside 5 to 10 are pulled in: 3 becomes 5 and 12 becomes 10.
            sides = Mathf.Clamp(sides, 5, 10);

            // Each side adds 10 vertices and 12 indices, so sides * 12 covers every list; the
            // default of 7 yields 70 vertices and 84 indices.
            var vertices = new List<Vector3>(sides * 12);
            var triangles = new List<int>(sides * 12);
            var uvs = new List<Vector2>(sides * 12);

            var lowerRing = new Vector3[sides];
            var upperRing = new Vector3[sides];

            for (int i = 0; i < sides; i++)
            {
                float angle = i * Mathf.PI * 2.0f / sides;
                // The lower radius varies within 0.27 ± 9% and the upper within 0.31 ± 11%, which
                // gives an uneven outline.
                float lowerRadius = 0.27f * (1.0f + Mathf.Sin(i * 2.17f) * 0.09f);
                float upperRadius = 0.31f * (1.0f + Mathf.Cos(i * 1.73f) * 0.11f);

                lowerRing[i] = new Vector3(Mathf.Cos(angle) * lowerRadius, -0.34f, Mathf.Sin(angle) * lowerRadius);
                upperRing[i] = new Vector3(Mathf.Cos(angle) * upperRadius, 0.32f, Mathf.Sin(angle) * upperRadius);
            }

            var bottom = new Vector3(-0.025f, -0.58f, 0.018f);
            var tip = new Vector3(0.075f, 1.00f, -0.045f);

            for (int i = 0; i < sides; i++)
            {
                // Wraps the last side back to index 0 to close the ring.
                int next = (i + 1) % sides;

                AddTriangle(vertices, triangles, uvs, bottom, lowerRing[i], lowerRing[next]);
                AddQuad(vertices, triangles, uvs, lowerRing[i], upperRing[i], upperRing[next], lowerRing[next]);
                AddTriangle(vertices, triangles, uvs, upperRing[i], tip, upperRing[next]);
            }

            var mesh = new Mesh { name = "Bradaza_FacetedIceCrystal" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateNormals();
            // Tangents are computed from the normals and UVs, so both must already be set.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddTriangle(
            List<Vector3> vertices,
            List<int> triangles,
            List<Vector2> uvs,
            Vector3 a,
            Vector3 b,
            Vector3 c)
        {
            int start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            uvs.Add(new Vector2(0, 0));
            uvs.Add(new Vector2(1, 0));
            uvs.Add(new Vector2(0.5f, 1));
            triangles.Add(start);
            triangles.Add(start + 1);
            triangles.Add(start + 2);
        }

        private static void AddQuad(
            List<Vector3> vertices,
            List<int> triangles,
            List<Vector2> uvs,
            Vector3 a,
            Vector3 b,
            Vector3 c,
            Vector3 d)
        {
            int start = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            uvs.Add(new Vector2(0, 0));
            uvs.Add(new Vector2(1, 0));
            uvs.Add(new Vector2(1, 1));
            uvs.Add(new Vector2(0, 1));
            // Split along the a–c diagonal into triangles a-b-c and a-c-d, keeping the corner
            // order.
            triangles.Add(start);
            triangles.Add(start + 1);
            triangles.Add(start + 2);
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 3);
        }
    }
}
