/*
 * Sets every LungorthinNpc, active or inactive, to half uniform scale, attaching this marker where
 * missing and reapplying on each scene load and on each marker's Awake.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Bradaza.Enemies{
[DefaultExecutionOrder(-150)]
[DisallowMultipleComponent]
public sealed class LungorthinSizeR03:MonoBehaviour{
 public void ApplySize(){transform.localScale=Vector3.one*0.5f;}
 void Awake(){ApplySize();}
 /// <summary>
 /// Removing the handler before adding it keeps a single subscription if this hook runs again.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]static void Hook(){SceneManager.sceneLoaded-=OnSceneLoaded;SceneManager.sceneLoaded+=OnSceneLoaded;}
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void ApplyCurrent(){ApplyAll();}
 static void OnSceneLoaded(Scene scene,LoadSceneMode mode){ApplyAll();}
 static void ApplyAll(){foreach(LungorthinNpc npc in Object.FindObjectsByType<LungorthinNpc>(FindObjectsInactive.Include)){LungorthinSizeR03 marker=npc.GetComponent<LungorthinSizeR03>();if(marker==null)marker=npc.gameObject.AddComponent<LungorthinSizeR03>();marker.ApplySize();}}
}}
