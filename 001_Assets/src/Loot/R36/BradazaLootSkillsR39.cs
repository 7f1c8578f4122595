/*
 * Loot skill contract covering equipped and targeting state, remaining time, display ability
 * substitution, casting and delay. CanChange reports a reason through an out string.
 */
using Bradaza.Combat;

namespace Bradaza.Loot.R36 {
public interface IBradazaLootSkillR39 {
    bool IsEquipped { get; }
    bool Targeting { get; }
    bool ValidPoint { get; }
    bool HasSurface { get; }
    bool BlocksPrimary { get; }
    float Remaining { get; }
    AbilityDefinition[] DisplayAbilities(AbilityDefinition[] originals);
    bool TryCast();
    void BeforeNativeCast();
    void Delay(float seconds);
    bool CanChange(out string reason);
}
}
