/*
 * Holds the twelve bone transforms of a procedurally animated humanoid so other code can reach
 * them through one component. Configure assigns every bone in one call, IsConfigured is true only
 * when all twelve are non-null, and only the root and weapon are exposed as properties.
 */
using UnityEngine;

namespace Bradaza.Core
{
    /// <summary>Stable references used by procedural locomotion and one-shot action animation.</summary>
    [DisallowMultipleComponent]
    public sealed class ProceduralHumanoidRig : MonoBehaviour
    {
        [SerializeField] private Transform rigRoot, pelvis, spine, chest, head;
        [SerializeField] private Transform leftUpperLeg, rightUpperLeg, leftFoot, rightFoot;
        [SerializeField] private Transform leftUpperArm, rightUpperArm, weapon;

        public Transform RigRoot => rigRoot;
        public Transform Weapon => weapon;
        public bool IsConfigured => rigRoot != null && pelvis != null && spine != null && chest != null && head != null &&
            leftUpperLeg != null && rightUpperLeg != null && leftFoot != null && rightFoot != null &&
            leftUpperArm != null && rightUpperArm != null && weapon != null;

        /// <summary>
        /// Overwrites any bones assigned in the inspector without checking them, so a null argument
        /// leaves IsConfigured false.
        /// </summary>
        public void Configure(Transform rootBone, Transform pelvisBone, Transform spineBone, Transform chestBone,
            Transform headBone, Transform leftLegBone, Transform rightLegBone, Transform leftFootBone,
            Transform rightFootBone, Transform leftArmBone, Transform rightArmBone, Transform weaponBone)
        {
            rigRoot = rootBone; pelvis = pelvisBone; spine = spineBone; chest = chestBone; head = headBone;
            leftUpperLeg = leftLegBone; rightUpperLeg = rightLegBone; leftFoot = leftFootBone; rightFoot = rightFootBone;
            leftUpperArm = leftArmBone; rightUpperArm = rightArmBone; weapon = weaponBone;
        }
    }
}
