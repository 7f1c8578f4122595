/*
 * Builds a textured mesh of the "exsnowchunk" native model at a world position, scaled to .11. It
 * uses only the model's first part and the SourceAlpha shader. Create returns null when the model,
 * texture, shader support or geometry is missing. The component on the returned object destroys
 * the mesh and material it made.
 */
using Bradaza.Characters.R27;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Heroes.R31 {
    public sealed class BradazaHeroRockR405 : MonoBehaviour {
        private Mesh ownedMesh;
        private Material ownedMaterial;

        /// <summary>
        /// Instantiates the native stone boulder model at the supplied world
        /// position. The caller owns the returned cleanup handle.
        /// </summary>
        public static GameObject Create(Vector3 position) {
            var source = BradazaNativeFxR316.Model("exsnowchunk");
            // Only the first part is used, and any other parts are ignored.
            if (source?.parts == null || source.parts.Length == 0) return null;
            var part = source.parts[0];
            var texture = Resources.Load<Texture2D>(
                "BradazaNativeFxR316/Textures/" + part.texture);
            var sourceShader = Resources.Load<Shader>(
                "BradazaNativeFxR316/SourceAlpha");
            // All of these checks happen before any GameObject is created, so a failed call leaves
            // nothing behind.
            if (texture == null || sourceShader == null || !sourceShader.isSupported
                || part.vertices == null || part.triangles == null) return null;

            var host = new GameObject("Bradaza_Ent_Stone_R405");
            host.transform.position = position;
            host.transform.localScale = Vector3.one * .11f;
            var rock = host.AddComponent<BradazaHeroRockR405>();
            rock.ownedMesh = new Mesh {
                name = "Bradaza_Ent_Stone_Mesh"
            };
            // Positions come packed as x, y, z floats, so 9 floats make 3 vertices. Any leftover
            // float is dropped by the integer division.
            var vertices = new Vector3[part.vertices.Length / 3];
            var uv = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; ++i) {
                vertices[i] = new Vector3(part.vertices[i * 3],
                                          part.vertices[i * 3 + 1],
                                          part.vertices[i * 3 + 2]);
                // UVs come packed in pairs. A vertex without a full pair keeps the default (0,0),
                // for example vertex 2 when uv holds only 4 floats.
                if (part.uv != null && part.uv.Length >= i * 2 + 2) {
                    uv[i] = new Vector2(part.uv[i * 2], part.uv[i * 2 + 1]);
                }
            }
            rock.ownedMesh.vertices = vertices;
            rock.ownedMesh.uv = uv;
            // Keep the exact source indices; recompute only the shading normals.
            rock.ownedMesh.triangles = part.triangles;
            rock.ownedMesh.RecalculateNormals();
            rock.ownedMesh.RecalculateBounds();

            host.AddComponent<MeshFilter>().sharedMesh = rock.ownedMesh;
            rock.ownedMaterial = new Material(sourceShader) {
                name = "Bradaza_Ent_Stone_Material",
                mainTexture = texture
            };
            var renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = rock.ownedMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return host;
        }

        private void OnDestroy() {
            // A Mesh or Material created with new is not freed along with its GameObject, so both
            // are destroyed here.
            if (ownedMesh != null) Destroy(ownedMesh);
            if (ownedMaterial != null) Destroy(ownedMaterial);
        }
    }
}
