/*
 * Immutable record of one hit: source object, amount, hit point, kind and originating attack. The
 * constructor sanitises the amount, so anything the Finite check rejects becomes 0 and negatives
 * are clamped to 0; for example -5 becomes 0 and 12.5 stays 12.5.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    public readonly struct DamageInfo
    {
        /// <summary>
        /// SourceAttack is left at its default value.
        /// </summary>
        public DamageInfo(GameObject source, float amount, Vector3 hitPoint, BradazaDamageKind kind = BradazaDamageKind.Auto)
            : this(source, amount, hitPoint, kind, default)
        {
        }

        public DamageInfo(GameObject source, float amount, Vector3 hitPoint, BradazaDamageKind kind, BradazaSourceAttackR76212 sourceAttack)
        {
            Source = source;
            Amount = BradazaSourceCombatR76212.Finite(amount) ? Mathf.Max(0f, amount) : 0f;
            HitPoint = hitPoint;
            Kind = kind;
            SourceAttack = sourceAttack;
        }

        public BradazaDamageKind Kind { get; }
        public GameObject Source { get; }
        public float Amount { get; }
        public Vector3 HitPoint { get; }
        public BradazaSourceAttackR76212 SourceAttack { get; }

        /// <summary>
        /// Goes through the full constructor, so the new amount is sanitised the same way.
        /// </summary>
        public DamageInfo WithAmount(float amount)
        {
            return new DamageInfo(Source, amount, HitPoint, Kind, SourceAttack);
        }

        public DamageInfo WithKind(BradazaDamageKind kind)
        {
            return new DamageInfo(Source, Amount, HitPoint, kind, SourceAttack);
        }

        public DamageInfo WithSourceAttack(BradazaSourceAttackR76212 attack)
        {
            return new DamageInfo(Source, Amount, HitPoint, Kind, attack);
        }
    }
}
