/*
 * Overrides the active scene's ambient light, fog and a chosen directional sun with fixed warm
 * values, saving every overwritten value first so Shutdown can put it back. Initialize does
 * nothing unless the given scene is valid, loaded and active, and applies at most once until
 * Shutdown clears the flag. Shutdown also runs from OnDisable and OnDestroy; it restores render
 * settings only while the same scene is still active, but restores the sun's own properties
 * whenever that light still exists.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace Bradaza.Moba.R76 {
/// <summary>Warms the inherited lighting of the MOBA scene and restores it on shutdown.</summary>
[DisallowMultipleComponent]
public sealed class BradazaMobaAtmosphereR762:MonoBehaviour{
    /// <summary>
    /// Guards both directions: Initialize returns while it is set and Shutdown returns while it is
    /// clear, so saved values are never overwritten by the modified ones.
    /// </summary>
    bool applied;
    SceneHandle sceneHandle;
    AmbientMode ambientMode;
    Color sky,equator,ground,flat,fogColor;
    float ambientIntensity,fogStart,fogEnd,fogDensity;
    bool fog;
    FogMode fogMode;
    Light sun;
    Color sunColor;
    Quaternion sunRotation;
    float sunIntensity,sunShadowStrength;
    LightShadows sunShadows;

    public void Initialize(Scene world){
        if(applied||!world.IsValid()||!world.isLoaded||SceneManager.GetActiveScene().handle!=world.handle)return;
        sceneHandle=world.handle;
        // RenderSettings.sun may belong to another scene; only an active
        // directional light of this scene is used as the sun.
        ambientMode=RenderSettings.ambientMode;sky=RenderSettings.ambientSkyColor;equator=RenderSettings.ambientEquatorColor;ground=RenderSettings.ambientGroundColor;flat=RenderSettings.ambientLight;ambientIntensity=RenderSettings.ambientIntensity;
        fog=RenderSettings.fog;fogMode=RenderSettings.fogMode;fogColor=RenderSettings.fogColor;fogStart=RenderSettings.fogStartDistance;fogEnd=RenderSettings.fogEndDistance;fogDensity=RenderSettings.fogDensity;
        sun=RenderSettings.sun;
        if(!sun||!sun.isActiveAndEnabled||sun.type!=LightType.Directional||sun.gameObject.scene.handle!=sceneHandle){
            sun=null;
            // Inactive lights are not the runtime sun; the brightest active one of this scene is.
            foreach(var candidate in Object.FindObjectsByType<Light>()){
                // Among several qualifying lights the highest intensity wins; on a tie the one
                // found earlier is kept.
                if(candidate&&candidate.isActiveAndEnabled&&candidate.type==LightType.Directional&&candidate.gameObject.scene.handle==sceneHandle&&(!sun||candidate.intensity>sun.intensity))sun=candidate;
            }
        }
        if(sun){
            sunColor=sun.color;sunIntensity=sun.intensity;sunRotation=sun.transform.rotation;sunShadows=sun.shadows;sunShadowStrength=sun.shadowStrength;
            sun.color=new Color(1f,.94f,.83f);sun.intensity=1.08f;sun.transform.rotation=Quaternion.Euler(51f,-34f,0f);
            sun.shadows=LightShadows.Soft;sun.shadowStrength=.82f;
        }
        // The flat ambientLight and fogDensity are saved but not written here, since Trilight uses
        // the three colours and linear fog uses start and end distances; Shutdown still restores
        // them.
        RenderSettings.ambientMode=AmbientMode.Trilight;
        RenderSettings.ambientSkyColor=new Color(.46f,.55f,.62f);
        RenderSettings.ambientEquatorColor=new Color(.29f,.37f,.31f);
        RenderSettings.ambientGroundColor=new Color(.13f,.17f,.12f);
        RenderSettings.ambientIntensity=1f;
        RenderSettings.fog=true;RenderSettings.fogMode=FogMode.Linear;RenderSettings.fogColor=new Color(.23f,.32f,.3f);
        RenderSettings.fogStartDistance=95f;RenderSettings.fogEndDistance=190f;
        applied=true;
    }

    public void Shutdown(){
        if(!applied)return;applied=false;
        var active=SceneManager.GetActiveScene();
        // If another scene has become active, its render settings are left alone, because the
        // saved values came from this scene.
        if(active.IsValid()&&active.handle==sceneHandle){
            RenderSettings.ambientMode=ambientMode;RenderSettings.ambientSkyColor=sky;RenderSettings.ambientEquatorColor=equator;RenderSettings.ambientGroundColor=ground;RenderSettings.ambientLight=flat;RenderSettings.ambientIntensity=ambientIntensity;
            RenderSettings.fog=fog;RenderSettings.fogMode=fogMode;RenderSettings.fogColor=fogColor;RenderSettings.fogStartDistance=fogStart;RenderSettings.fogEndDistance=fogEnd;RenderSettings.fogDensity=fogDensity;
        }
        if(sun){sun.color=sunColor;sun.intensity=sunIntensity;sun.transform.rotation=sunRotation;sun.shadows=sunShadows;sun.shadowStrength=sunShadowStrength;}
        // Dropping the reference makes a later Initialize choose the sun again.
        sun=null;
    }
    void OnDisable(){Shutdown();}
    void OnDestroy(){Shutdown();}
}
}
