/*
 * Holds the giant's animation clips, rock socket, held-rock renderer and effect mesh and
 * materials. Validate checks that all of them, and the needed Animator states, are linked. Play
 * and ShowRock are the calls the combat code uses.
 */
using UnityEngine;

namespace Bradaza.Moba.R76
{
    [DisallowMultipleComponent]
    public sealed class BradazaMobaGiantModelR7612 : MonoBehaviour
    {
        public BradazaMobaTroopVisualR766 visual;
        public AnimationClip grab, rockThrow, stomp, structure;
        public AnimationClip impactAirR76210, impactLandR76210, impactRecoverR76210;
        public Transform rockSocket;
        public Renderer heldRock;
        public Mesh rockMesh;
        public Material rockMaterial, dustMaterial;

        public bool Validate(out string reason)
        {
            // This default stays only if visual is null; Prepare may replace it with its own
            // reason.
            reason = "Dağ Devi model bağlantısı eksik.";
            if (visual == null || !visual.Prepare(out reason)) return false;
            if (grab == null || rockThrow == null || stomp == null || structure == null ||
                visual.death == null || rockSocket == null || heldRock == null || rockMesh == null ||
                rockMaterial == null || dustMaterial == null)
            {
                reason = "Dağ Devi taş/ayak/ölüm klibi veya taş/doku bağlantısı eksik.";
                return false;
            }
            // Every listed state must exist on layer 0 under "Base Layer."; the first one missing
            // is reported.
            foreach (string state in new[] { "RockGrab", "RockThrow", "Stomp", "Structure", "Death" })
                if (!visual.animator.HasState(0, Animator.StringToHash("Base Layer." + state)))
                { reason = "Dağ Devi Animator durumu eksik: " + state; return false; }
            // On success the reason is cleared to null.
            reason = null; return true;
        }

        public void ShowRock(bool show) { if (heldRock != null) heldRock.enabled = show; }
        public bool Play(string state, AnimationClip clip)
        {
            // Returns false without a visual, which makes BeginAction abort the action.
            return visual != null && visual.PlayExtraR7612(state, clip);
        }
    }
}
