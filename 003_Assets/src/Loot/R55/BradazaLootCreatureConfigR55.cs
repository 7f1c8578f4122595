using UnityEngine; namespace Bradaza.Loot.R55{public sealed class BradazaLootCreatureConfigR55:ScriptableObject{public GameObject modelPrefab;public string sourceId,displayName;}}
