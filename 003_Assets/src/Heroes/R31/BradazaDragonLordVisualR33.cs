/*
 * Exposes a dragon's model parts with fallbacks: ModelRoot defaults to this transform, and
 * Animator searches the children, including inactive ones, when none is assigned. ApplySizeR38
 * stores the model's scale the first time it sees a given model and always scales from that stored
 * value, so repeated calls do not compound. The factor is clamped to 0.35–1.5. FindBone returns
 * the first transform in the hierarchy, inactive ones included, whose name matches exactly, or
 * null.
 */
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    /// <summary>Dragon model references: model root, animator, projectile prefabs and hover height.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaDragonLordVisualR33 : MonoBehaviour
    {
        [SerializeField] private Transform modelRoot;
        [SerializeField] private Animator animator;
        [SerializeField] private GameObject fireballPrefab;
        [SerializeField] private GameObject fireflightPrefab;
        [SerializeField] private float hoverHeight = 8f;
        [SerializeField] private float visualScaleR38 = .65f;
        private Transform scaledModelR38;
        private Vector3 sourceScaleR38;
        public void ApplySizeR38()
        {
            Transform model = ModelRoot;
            if (scaledModelR38 != model) { scaledModelR38 = model; sourceScaleR38 = model.localScale; }
            model.localScale = sourceScaleR38 * Mathf.Clamp(visualScaleR38, .35f, 1.5f);
        }
        public Transform ModelRoot => modelRoot != null ? modelRoot : transform;
        public Animator Animator => animator != null ? animator : GetComponentInChildren<Animator>(true);
        public GameObject FireballPrefab => fireballPrefab;
        public GameObject FireflightPrefab => fireflightPrefab;
        public float HoverHeight => hoverHeight;
        public Transform FindBone(string boneName)
        {
            foreach (Transform candidate in GetComponentsInChildren<Transform>(true))
                if (candidate.name == boneName) return candidate;
            return null;
        }
    }
}
