namespace Bradaza.Characters.R27
{
    // R29 passive mode (BradazaCharacterSkillR29.passive): Active = cast by hand; Self/Allies/Enemies = aura pulses; OnHit/OnHurt = triggers.
    public enum BradazaPassiveR29 { Active, Self, Allies, Enemies, OnHit, OnHurt }
}
