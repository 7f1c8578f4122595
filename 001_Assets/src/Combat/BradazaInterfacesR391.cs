/*
 * Small capability interfaces for vision checks, air attacks, custom health bars and practice
 * respawn. There is also an area shape enum in which Line and Ground alias Breath and Circle.
 */
using UnityEngine;

namespace Bradaza.Combat {
public interface IBradazaVisionProviderR762 { bool CanSeeActor(Combatant actor,Combatant viewer); bool CanSeePoint(Vector3 worldPoint); }
public interface IBradazaAirAttackR37 { bool BasicCanHitAirR37 { get; } }
public interface IBradazaOverheadHealthBarR767 { bool HasCustomOverheadHealthBar { get; } }
public interface IBradazaPracticeRespawnR768 { float RespawnSeconds { get; } }
}
namespace Bradaza.Combat.R40 {
public enum BradazaAreaKindR40 { None, Circle, Sector, Breath, Line = Breath, Ground = Circle }
}
