/*
 * Converts world positions into minimap coordinates and checks whether they fall inside the map
 * rectangle, both relative to this component's transform. It also validates the scene setup:
 * content revision, map size, and a blue entry point lying at least 2 units inside the map.
 * ValidateMap also needs a usable ground MeshCollider under this object whose mesh bounds cover
 * that point.
 */
using System;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// Sahne üzerinde tasarlanan harita için minimap hesabı ve doğrulama bileşeni.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaMapR76 : MonoBehaviour
    {
        public const string GroundName = "R76_Terrain_Ground";
        public const int CurrentContentRevision = 770;
        public const float WorldScaleR769 = 0.6875f;
        public const float HeroVisualScaleR769 = 1.5f;
        public const float AirborneVisualScaleR7630 = 1.18f;
        [HideInInspector] public int contentRevision;
        public Vector2 mapSize = new Vector2(256f, 256f);
        public Vector3 blueSpawn = new Vector3(-104f, 0f, -100f);
        public Vector3 redSpawn = new Vector3(104f, 0f, 100f);
        public Transform[] blueSpawns = System.Array.Empty<Transform>();
        public Transform[] redSpawns = System.Array.Empty<Transform>();
        public BradazaMobaMarkerR76[] markers = Array.Empty<BradazaMobaMarkerR76>();
        public Texture2D minimapTexture;
        /// <summary>
        /// Uses the first blue spawn Transform when one exists; otherwise it converts the local
        /// blueSpawn offset to world space.
        /// </summary>
        public Vector3 BlueEntryPoint => blueSpawns != null && blueSpawns.Length > 0 && blueSpawns[0] != null ? blueSpawns[0].position : transform.TransformPoint(blueSpawn);

        public Vector2 WorldToMap(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            // The map centre maps to (0.5, 0.5). For example, with mapSize.x 256 and local x 64,
            // the result is 64/256+0.5 = 0.75. Values are not clamped, so points off the map give
            // results below 0 or above 1. Max(1, …) avoids division by zero.
            return new Vector2(local.x / Mathf.Max(1f, mapSize.x) + 0.5f, local.z / Mathf.Max(1f, mapSize.y) + 0.5f);
        }

        public bool Contains(Vector3 position, float margin = 0f)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            // Height is ignored. A negative margin shrinks the rectangle, so -2 requires the point
            // to be 2 units inside every edge.
            return Mathf.Abs(local.x) <= mapSize.x * 0.5f + margin && Mathf.Abs(local.z) <= mapSize.y * 0.5f + margin;
        }

        public bool ValidateMap(out string reason)
        {
            if (contentRevision < CurrentContentRevision)
            {
                reason = "Ormanlı harita R76.20.14 için güncellenmeli. Play kapalıyken Bradaza > Haritalar > 4v4 Üç Yol Vadisi > Kur veya güncelle.";
                return false;
            }
            if (mapSize.x < 32f || mapSize.y < 32f) { reason = "Haritanın sınırları geçersiz."; return false; }
            if (!Contains(BlueEntryPoint, -2f)) { reason = "Başlangıç noktası harita sınırının dışında."; return false; }
            MeshCollider sourceGround = null;
            // Inactive children are included, so ActiveWithinMap checks the whole parent chain.
            // The first collider that passes every test is used.
            foreach (MeshCollider collider in GetComponentsInChildren<MeshCollider>(true))
            {
                if (collider.name == GroundName && collider.enabled && !collider.isTrigger
                    && ActiveWithinMap(collider.transform)
                    && collider.sharedMesh != null && collider.sharedMesh.vertexCount >= 3)
                {
                    sourceGround = collider;
                    break;
                }
            }
            if (sourceGround == null) { reason = "Haritanın yürünebilir zemini bulunamadı."; return false; }
            Bounds b = sourceGround.sharedMesh.bounds;
            // Only x and z are compared against the mesh's axis-aligned local bounds, so a hole in
            // the mesh inside those bounds still passes.
            Vector3 local = sourceGround.transform.InverseTransformPoint(BlueEntryPoint);
            if (local.x < b.min.x || local.x > b.max.x || local.z < b.min.z || local.z > b.max.z)
            {
                reason = "Başlangıç noktasının altında harita zemini yok."; return false;
            }
            reason = null; return true;
        }
        private bool ActiveWithinMap(Transform child)
        {
            // Walks upward and succeeds only if every object from the child up to this transform
            // is activeSelf. It fails if the root is reached without meeting this transform.
            for (Transform current = child; current != null; current = current.parent)
            {
                if (!current.gameObject.activeSelf) return false;
                if (current == transform) return true;
            }
            return false;
        }
    }
}
