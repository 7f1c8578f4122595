/*
 * Shared combat vocabulary: damage, defense and hit enums, plus small interfaces through which
 * combat code queries or applies damage, fear, effects, faction and impact presentation on actors.
 * Many enum names are aliases, so different names can store the same value.
 */
using Bradaza.Core;
using Bradaza.World;
using UnityEngine;

namespace Bradaza.Combat {
/// <summary>
/// There are eleven distinct values, from Auto = 0 through True = 10, and every later name is an
/// alias. Fire, Element and Explosion all equal Flame, so a case on Flame catches all of them.
/// Which name ToString returns for a shared value is not defined.
/// </summary>
public enum BradazaDamageKind { Auto, Hero, HeroRanged, Flame, Magic, Siege, Structural, Crush, Default, Ice, True, Pure = True, Fire = Flame, Element = Flame, Explosion = Flame, Frost = Ice, PlayerFrost = Ice, IceR7617 = Ice, Aoe = Ice, Magical = Magic, Spell = Magic, MagicAoe = Magic, Curse = Magic, Holy = Magic, Shadow = Magic, Poison = Magic, Chemical = Magic, Ailment = Magic, Physical = Hero, Melee = Hero, PhysicalR7617 = Hero, PlayerSpecial = Hero, Ranged = HeroRanged, Bow = HeroRanged, Piercing = HeroRanged, Ballistic = HeroRanged, LaneMinion = HeroRanged, AreaSuppression = Siege, Structure = Structural, Generic = Default, Normal = Default, Other = Default, Basic = Default, Attack = Default, Special = Default, PureNormal = Default }
/// <summary>
/// Tree is an alias of Wood, not a separate class.
/// </summary>
public enum BradazaDefenseClassR11 { Normal, Wood, Stone, Undead, Tree = Wood }
public interface ICombatBodyRadius { float CombatBodyRadius { get; } }
/// <summary>
/// There are twenty-one distinct values, with Unspecified = 0, so default is Unspecified. The
/// numbers do not line up with BradazaDamageKind: casting Hero (1) from there gives Default here,
/// and Poison is its own value here but Magic there.
/// </summary>
public enum BradazaSourceDamageKindR76212 { Unspecified,Default,Slash,Pierce,Specialist,Cavalry,Chop,Hero,HeroRanged,Magic,Flame,Ice,Poison,Siege,Structural,Crush,Force,FlyInto,LogicalFire,Uruk,True,TrueDamage=True,None=Unspecified,Unknown=Unspecified,StaticDamage=Unspecified,Utility=Unspecified,passive=Unspecified,Basic=Default,BasicAttack=Default,basic=Default,Normal=Default,Other=Default,Neutral=Default,Melee=Slash,MeleeHit=Slash,MeleeBasic=Slash,meleeSwing=Slash,KnightMelee=Slash,MeleeAttackPhysical=Slash,Physical=Slash,STAtk2=Slash,NPCtoNPCATTACK=Slash,oathbreakerSword=Slash,Arrow=Pierce,Projectile=Pierce,RangedAttackPhysical=Pierce,OpponentPeriodicDot=Pierce,HeroMelee=Hero,PhysicalHit=Hero,MeleeAttackMagic=Magic,RangedAttackMagic=Magic,Spell=Magic,needleSwitch=Magic,FireBasic=Flame,DragonFire=Flame,FireChannelDamage=Flame,FireImpactDamage=Flame,Skill=Flame,FrostBasic=Ice,DragonIce=Ice,nativeArea=Ice,Periodic=LogicalFire,OpponentStructureDamage=Siege,treebeardRockWarhead=Siege,Structure=Structural,TowerMissile=Structural,StructureHazard=Structural,RuhCagriOrmanDovusu=Crush,SpecialAttack=Crush }
/// <summary>
/// Legacy is 0, the default, and NotAttackable is the same value as Reject.
/// </summary>
public enum BradazaSourceDamageRouteR76212 { Legacy,Profile,Reject,NotAttackable=Reject }
public interface IBradazaSourceIncomingDamageR76212 { float ModifySourceIncomingDamageR76212(DamageInfo damage);float SourceArmorTakenR76212(BradazaSourceDamageKindR76212 kind,float profileTaken); }
public interface IIncomingDamageModifier { float ModifyIncomingDamage(DamageInfo damage); }
public interface IShockwaveResistance { bool ResistsShockwave { get; } }
public interface IBradazaCameraOcclusionR3115 { bool IsCameraOccluderR3115(Collider collider); }
public interface IDamageable { bool IsAlive { get; } void ApplyDamage(DamageInfo damage); }
public interface IBradazaShortFearR388 { void ApplyShortFearR388(Vector3 origin,float duration); }
public enum BradazaFireHitR09 { Basic, Fireball, Dash, Vortex, Armor, Meteor }
public interface IBradazaHeroCommandSourceR768 {
    bool SimulationActive { get; }
    bool IsMoving { get; }
}
public interface IBradazaCharacterEffectsR29 {
    float Damage { get; }
    float Speed { get; }
    float Armor { get; }
    float ArmorFlat { get; }
    float AttackRate { get; }
    float Health { get; }
    bool FearImmune { get; }
    bool Silenced { get; }
    bool Hidden { get; }
    /// <summary>
    /// Aliases arrive as identical values, so Fire and Flame always give the same result.
    /// </summary>
    float Incoming(BradazaDamageKind kind);
}
public interface IBradazaCharacterFactionR29 { int Team { get; } }
public interface IBradazaImpactPresentationR76210 {
    void BeginImpactR76210(Vector3 direction,float flightSeconds,float lift);
    float LandImpactR76210();
    void EndImpactR76210(bool interrupted);
}
public interface IBradazaTargetDamageScaleR7611 { float DamageScaleR7611(GameObject source); }
}
