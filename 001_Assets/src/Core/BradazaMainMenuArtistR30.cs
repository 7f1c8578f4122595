/*
 * Cursor states plus two hero contracts. IBradazaHeroAbilitiesR31 exposes casting and targeting
 * state, with per-slot cast, cooldown and labels by integer index. IBradazaHeroPresentationR31
 * returns a portrait, role and summary for a hero id.
 */
using UnityEngine;

namespace Bradaza.Core {
    public enum GameCursorState { Default, Select, Attack, Invalid }
    public interface IBradazaHeroAbilitiesR31 {
        bool ActiveR31 { get; }
        bool CastingR31 { get; }
        bool TargetingR31 { get; }
        bool ValidPointR31 { get; }
        bool HasSurfaceR31 { get; }
        bool SingleMarkerR31 { get; }
        bool BlocksPrimaryR31 { get; }
        bool BlocksMovementR31 { get; }
        float BasicRangeR31 { get; }
        bool TryCastR31(int index);
        bool TryBasicR31(Combat.Combatant target);
        bool IsPassiveR31(int index);
        float RemainingR31(int index);
        string ReadyLabelR31(int index);
        void DelayR31(float seconds);
        int RestartActiveCooldownsR76231();
        void RefreshR31();
        void BeforeSwitchR31();
    }
    public interface IBradazaHeroPresentationR31 {
        /// <summary>
        /// Any implementation must assign all three out values, even for an unknown id.
        /// </summary>
        void GetHeroPresentationR31(string heroId, out Sprite portrait, out string role, out string summary);
    }
}
