using UnityEngine;

namespace Bradaza.Characters.R27
{
    /// <summary>Resource bank holding a character's animator controller, clips and skill profile.</summary>
    public sealed class BradazaAnimationBankR387 : ScriptableObject
    {
        public RuntimeAnimatorController controller;
        public AnimationClip[] clips;
        public BradazaCharacterSkillProfileR29 profile;
    }
}
