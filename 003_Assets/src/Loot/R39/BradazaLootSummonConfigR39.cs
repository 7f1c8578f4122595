/*
 * Asset holding a summon model prefab and a source identifier string.
 */
using UnityEngine;
namespace Bradaza.Loot.R39
{
public sealed class BradazaLootSummonConfigR39:ScriptableObject{public GameObject modelPrefab;public string sourceId;}
}
