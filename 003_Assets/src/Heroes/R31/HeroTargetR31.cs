namespace Bradaza.Heroes.R31
{
    // How an R31 hero skill picks its target (HeroSkillR31.target): None = no pick (self-centred or
    // instant), Enemy = a selected enemy, Ground = a point in range, Self = the caster, Teleport = a blink point.
    public enum HeroTargetR31 { None, Enemy, Ground, Self, Teleport }
}
