/*
 * Byte-backed enum of seven target modes, plus four alias names reusing existing values.
 */
namespace Bradaza.Online.R76226
{
    public enum OnlineTargetModeR76226:byte
    {
        Unsupported=0,
        Enemy=1,
        EnemyArea=2,
        Ally=3,
        Self=4,
        AllyArea=5,
        Passive=6,
        /// <summary>
        /// Aliases equal their targets, so ToString may return either name.
        /// </summary>
        None=Unsupported,
        PureTargetedAoe=Enemy,
        PureGroundAoe=EnemyArea,
        PureCombatant=Passive
    }
}
