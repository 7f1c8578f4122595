/*
 * Data types for spawning characters: an asset pairing a prefab with its definition, and a
 * serializable index of entries with code, id, title and resource name.
 */
using System;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    public sealed class BradazaSpawnAssetR388 : ScriptableObject { public GameObject prefab; public BradazaCharacterDefinitionR27 definition; }
    [Serializable] public sealed class BradazaSpawnEntryR388 { public int code; public string id; public string title; public string resource; }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    [Serializable] public sealed class BradazaSpawnIndexR388 { public BradazaSpawnEntryR388[] entries = new BradazaSpawnEntryR388[0]; }
}
