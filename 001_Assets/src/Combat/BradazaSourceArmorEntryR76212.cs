/*
 * A serializable pair of a damage kind and its taken multiplier, which defaults to 1.
 */
using System;
using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>Tek bir kaynak/hasar türü çarpanı.</summary>
    [Serializable]
    public sealed class BradazaSourceArmorEntryR76212
    {
        public BradazaSourceDamageKindR76212 kind;
        public float taken = 1f;
    }
}
