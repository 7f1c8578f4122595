/*
 * Rules for an objective with two sides, four heroes each: while running, TryPay gives every hero
 * of one side gold and experience through an economy wallet, records what each received, and
 * starts a 90 s speed bonus for that side. Each life number pays at most once per Begin. Remaining
 * and Speed read the bonus timers, and Finish stops the run and zeroes both timers.
 */
using System;
using System.Collections.Generic;

namespace Bradaza.Moba.R76
{
    public sealed class BradazaSpiderObjectiveRulesR76227
    {
        public const int GoldPerHero = 200;
        public const int XpPerHero = 120;
        public const float SpeedBonus = .03f;
        public const float BuffSeconds = 90f;
        public const float FirstSpawn = 90f;
        public const float Respawn = 180f;
        public const float Health = 8000f;

        readonly HashSet<int> paid = new HashSet<int>();
        /// <summary>
        /// Buff end time per side, 0 or 1; zeroed by Finish, so Remaining is 0 after it.
        /// </summary>
        readonly float[] ends = new float[2];

        public bool Running { get; private set; }
        public int Awards { get; private set; }

        public void Begin()
        {
            Finish();
            paid.Clear();
            Awards = 0;
            Running = true;
        }

        public void Finish()
        {
            Running = false;
            Array.Clear(ends, 0, ends.Length);
        }

        public float Remaining(int side, float now)
        {
            if (!Running || side < 0 || side >= 2 || !Finite(now) || now < 0f)
                return 0f;
            return Math.Max(0f, ends[side] - now);
        }

        /// <summary>
        /// Returns 1.03 while the side's buff has time left, otherwise 1.
        /// </summary>
        public float Speed(int side, float now) => Remaining(side, now) > 0f ? 1f + SpeedBonus : 1f;

        /// <summary>
        /// Fails without paying if any of the four heroes is missing from the wallet. Heroes of
        /// side s are wallet indexes s*4 to s*4+3, so side 1 uses 4-7. Gold and total experience
        /// are read before Grant and subtracted from the same hero's values afterwards to fill the
        /// receipt. The buff end is set, not extended.
        /// </summary>
        public bool TryPay(int life, int side, float now, BradazaMobaEconomyRulesR7617 wallet, out Receipt receipt)
        {
            receipt = null;
            if (!Running || wallet == null || !wallet.Running || life < 1 || side < 0 || side > 1 ||
                !Finite(now) || now < 0f || paid.Contains(life))
                return false;

            int first = side * 4;
            for (int i = 0; i < 4; i++)
                if (wallet.Get(first + i) == null)
                    return false;

            paid.Add(life);
            receipt = new Receipt();
            for (int i = 0; i < 4; i++)
            {
                int index = first + i;
                BradazaMobaEconomyRulesR7617.Hero before = wallet.Get(index);
                int gold = before.Gold, xp = TotalXp(before);
                wallet.Grant(index, GoldPerHero, XpPerHero);
                receipt.Gold[i] = before.Gold - gold;
                receipt.Xp[i] = TotalXp(before) - xp;
            }
            ends[side] = now + BuffSeconds;
            Awards++;
            return true;
        }

        /// <summary>
        /// Turns level plus progress into cumulative experience so a level-up inside Grant still
        /// yields a correct difference; for Level 3 with Experience 50 it returns 50 +
        /// RequiredExperience(1) + RequiredExperience(2).
        /// </summary>
        static int TotalXp(BradazaMobaEconomyRulesR7617.Hero hero)
        {
            int xp = hero.Experience;
            for (int level = 1; level < hero.Level; level++)
                xp += BradazaMobaEconomyRulesR7617.RequiredExperience(level);
            return xp;
        }

        static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        public sealed class Receipt
        {
            public readonly int[] Gold = new int[4];
            public readonly int[] Xp = new int[4];
        }
    }
}
