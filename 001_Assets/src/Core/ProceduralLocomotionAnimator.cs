/*
 * Adds visual walking motion to a character's VisualRoot child without moving the character
 * itself. Horizontal CharacterController velocity drives a stride phase that swings the legs,
 * feet, arms, torso and weapon and bobs the root. Awake finds parts by name and records their rest
 * rotations, and LateUpdate rebuilds each pose from those rest rotations every frame, so offsets
 * never accumulate. A dead Combatant eases the motion back to rest.
 */
using UnityEngine;

namespace Bradaza.Core
{
    /// <summary>Procedural visual motion. Gameplay movement stays with CharacterController.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterController))]
    public sealed class ProceduralLocomotionAnimator : MonoBehaviour
    {
        [SerializeField] private Transform visualRoot;
        [SerializeField] private float strideLength = 2.35f, legSwing = 24f, armSwing = 17f;
        /// <summary>
        /// response is the rate per second at which the movement blend changes; at 10, full motion
        /// is reached from rest in 0.1 s.
        /// </summary>
        [SerializeField] private float bodyBob = .055f, response = 10f;

        private CharacterController controller;
        private Bradaza.Combat.Combatant combatant;
        private Transform leftLeg, rightLeg, leftFoot, rightFoot, leftArm, rightArm, torso, weaponPivot;
        private Vector3 rootBasePosition;
        private Quaternion leftLegBase, rightLegBase, leftFootBase, rightFootBase, leftArmBase, rightArmBase, torsoBase, weaponBase;
        private float phase, movementBlend;

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            combatant = GetComponent<Bradaza.Combat.Combatant>();
            if (visualRoot == null) visualRoot = transform.Find("VisualRoot");
            // Without a visual root the component disables itself, so LateUpdate never uses a null
            // root.
            if (visualRoot == null) { enabled = false; return; }
            rootBasePosition = visualRoot.localPosition;
            // Each part tries its names in order; a part with no match stays null and SetRotation
            // skips it.
            leftLeg = FindPart("Bone_UpperLeg_L", "Leg_L", "Foot_L");
            rightLeg = FindPart("Bone_UpperLeg_R", "Leg_R", "Foot_R");
            leftFoot = FindPart("Bone_Foot_L", "Boot_L", "Foot_L");
            rightFoot = FindPart("Bone_Foot_R", "Boot_R", "Foot_R");
            leftArm = FindPart("Bone_UpperArm_L", "Arm_L");
            rightArm = FindPart("Bone_UpperArm_R", "Arm_R");
            torso = FindPart("Bone_Spine", "Torso", "Body");
            weaponPivot = FindPart("Sword");
            // A missing part gets an identity rest rotation, which goes unused because the part is
            // skipped.
            leftLegBase = LocalRotation(leftLeg); rightLegBase = LocalRotation(rightLeg);
            leftFootBase = LocalRotation(leftFoot); rightFootBase = LocalRotation(rightFoot);
            leftArmBase = LocalRotation(leftArm); rightArmBase = LocalRotation(rightArm);
            torsoBase = LocalRotation(torso); weaponBase = LocalRotation(weaponPivot);
        }

        private void LateUpdate()
        {
            var alive = combatant == null || combatant.IsAlive;
            var velocity = controller != null ? controller.velocity : Vector3.zero;
            velocity.y = 0f;
            // Horizontal speed below 0.08 gives no motion and 2.1 or more gives full motion; for
            // example, 1.09 units/s gives a target blend of 0.5.
            var targetBlend = alive ? Mathf.InverseLerp(.08f, 2.1f, velocity.magnitude) : 0f;
            movementBlend = Mathf.MoveTowards(movementBlend, targetBlend, response * Time.deltaTime);
            // Phase advances 2π per strideLength of travel, with a minimum stride of 0.5; at 2.35
            // units/s and the default stride, that is one full cycle per second.
            if (movementBlend > .001f) phase += velocity.magnitude / Mathf.Max(.5f, strideLength) * Mathf.PI * 2f * Time.deltaTime;
            var wave = Mathf.Sin(phase) * movementBlend;
            var opposite = -wave;
            // The absolute sine peaks twice per cycle, so the body bobs once per footstep.
            var step = Mathf.Abs(Mathf.Sin(phase)) * movementBlend;
            // A small idle sway fades out as movement blends in.
            var idle = Mathf.Sin(Time.time * 1.65f) * .007f * (1f - movementBlend);
            visualRoot.localPosition = rootBasePosition + Vector3.up * (step * bodyBob + idle);
            SetRotation(leftLeg, leftLegBase, new Vector3(wave * legSwing, 0, 0));
            SetRotation(rightLeg, rightLegBase, new Vector3(opposite * legSwing, 0, 0));
            // Feet counter-rotate at 42% of their leg's swing.
            SetRotation(leftFoot, leftFootBase, new Vector3(-wave * legSwing * .42f, 0, 0));
            SetRotation(rightFoot, rightFootBase, new Vector3(-opposite * legSwing * .42f, 0, 0));
            // Each arm swings opposite to the leg on the same side.
            SetRotation(leftArm, leftArmBase, new Vector3(opposite * armSwing, 0, 0));
            SetRotation(rightArm, rightArmBase, new Vector3(wave * armSwing, 0, 0));
            SetRotation(torso, torsoBase, new Vector3(0, wave * 2.6f, -wave * 1.8f));
            SetRotation(weaponPivot, weaponBase, new Vector3(wave * 4f, 0, opposite * 3f));
        }

        private Transform FindPart(params string[] names)
        {
            // Checks every descendant, including inactive ones and visualRoot itself, for one name
            // before trying the next, so earlier names take priority.
            foreach (var name in names)
                foreach (var transform in visualRoot.GetComponentsInChildren<Transform>(true))
                    if (transform.name == name) return transform;
            return null;
        }

        private static Quaternion LocalRotation(Transform part) => part != null ? part.localRotation : Quaternion.identity;
        private static void SetRotation(Transform part, Quaternion baseRotation, Vector3 eulerOffset)
        {
            // The offset is applied to the rest rotation rather than the current one, so each
            // frame's pose is absolute.
            if (part != null) part.localRotation = baseRotation * Quaternion.Euler(eulerOffset);
        }
    }
}
