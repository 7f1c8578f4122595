/*
 * Forwards incoming damage changes to the linked unit, returning 0 when none is assigned.
 */
using UnityEngine;
using Bradaza.Combat;
namespace Bradaza.Moba.R76 {
[DisallowMultipleComponent]public sealed class BradazaMobaBuildingGuardR765:MonoBehaviour,IIncomingDamageModifier{
 public BradazaMobaUnitR765 unit;
 public float ModifyIncomingDamage(DamageInfo damage){return unit?unit.ModifyIncomingDamage(damage):0;}
}}
