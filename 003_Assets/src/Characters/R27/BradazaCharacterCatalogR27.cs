/*
 * Asset listing characters, each pairing an id and display name with a model prefab, an NPC prefab
 * and a character definition.
 */
using UnityEngine;

namespace Bradaza.Characters.R27
{
    public sealed class BradazaCharacterCatalogR27 : ScriptableObject
    {
        public Entry[] entries;
        [System.Serializable]
        public sealed class Entry
        {
            public string id;
            public string displayName;
            public GameObject modelPrefab;
            public GameObject npcPrefab;
            public BradazaCharacterDefinitionR27 definition;
        }
    }
}
