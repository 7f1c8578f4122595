namespace Bradaza.Characters.R27
{
    // R29 character skill shape (BradazaCharacterSkillR29.shape): how BradazaCharacterSkillsR29 aims and resolves the skill.
    public enum BradazaSkillShapeR29 { Target, Self, Area, Cone, Projectile, Weapon, Field, Mine, Leap, Teleport, Summon, Dominate, Confuse, Sacrifice, Stealth, Form, Reveal, TreeField }
}
