/*
 * Holds the wizard's animator controller, phase clips, bone paths, shaders, effect textures and
 * three shaft meshes with matching textures as one asset. Runtime code loads it from Resources at
 * the path in Resource.
 */
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    /// <summary>Source-derived animation, mesh and texture bank loaded at runtime from Resources.</summary>
    public sealed class BradazaWizardSourceBankR76211:ScriptableObject
    {
        public const string Resource="BradazaWizardR76211/SourceBank";
        public RuntimeAnimatorController controller;public AnimationClip lightningStart,lightningLoop,lightningEnd,istari,wordPower;
        public string[] bonePaths;public Shader additiveShader,alphaShader;
        public Texture2D lightning,charge,ring,centre,vortex,flash,dust,staffFlare;
        // Three source Istari shaft meshes and their textures.
        public Mesh[] istariMeshes;
        public Texture2D[] istariTextures;
        /// <summary>
        /// Any phase value not listed here, not just WordPower, falls through to wordPower.
        /// </summary>
        public AnimationClip Clip(BradazaWizardClipR76211 phase){switch(phase){case BradazaWizardClipR76211.LightningStart:return lightningStart;case BradazaWizardClipR76211.LightningLoop:return lightningLoop;case BradazaWizardClipR76211.LightningEnd:return lightningEnd;case BradazaWizardClipR76211.Istari:return istari;default:return wordPower;}}
        /// <summary>
        /// True only when every reference is set, there are exactly 38 bone paths, and there are
        /// exactly three meshes and three textures with none null. The Istari visual does its own
        /// check on just the shader and shaft assets.
        /// </summary>
        public bool Valid=>controller!=null&&lightningStart!=null&&lightningLoop!=null&&lightningEnd!=null&&istari!=null&&wordPower!=null&&bonePaths!=null&&bonePaths.Length==38&&additiveShader!=null&&alphaShader!=null&&lightning!=null&&charge!=null&&ring!=null&&centre!=null&&vortex!=null&&flash!=null&&dust!=null&&staffFlare!=null&&istariMeshes!=null&&istariMeshes.Length==3&&istariTextures!=null&&istariTextures.Length==3&&istariMeshes[0]!=null&&istariMeshes[1]!=null&&istariMeshes[2]!=null&&istariTextures[0]!=null&&istariTextures[1]!=null&&istariTextures[2]!=null;
    }
}
