/*
 * Sets out what every dragon visual must supply: mouth and aim transforms, renderers, element and
 * wing count, and hooks for binding an owner and for hit, death and ability triggers.
 */
using UnityEngine;

namespace Bradaza.Enemies
{
    public abstract class DragonVisualBase : MonoBehaviour
    {
        public const float DefaultFlightAltitude = 5.8f;
        public abstract Transform Mouth { get; protected set; }
        public abstract Transform AimPoint { get; protected set; }
        public abstract Renderer[] Renderers { get; }
        public abstract DragonElement Element { get; }
        public abstract int WingCount { get; }
        /// <summary>
        /// Zero unless a subclass has a timed death presentation.
        /// </summary>
        public virtual float DeathPresentationDuration => 0f;
        public virtual void Bind(Combat.Combatant owner) { }
        public virtual void TriggerHit() { }
        public virtual void TriggerDeath() { }
        public abstract void TriggerAbility(int abilityIndex, float duration);
    }
}
