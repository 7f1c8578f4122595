/*
 * Runs the summoning rules for a two-side match. Each side (0 or 1) earns power points from unique
 * death keys, up to Cap, and can hold one call ticket at a time. Reserve creates a ticket that
 * holds the side's slot for ReservationSeconds without spending anything. Commit spends the cost,
 * starts the side's TeamCooldown and starts the call's lifetime, but only when the caller reports
 * exactly the power's Count bodies. Tick, Cancel and BodyRemoved free the slot, and every method
 * that takes a ticket ignores one that is no longer stored for its side.
 */
using System;
using System.Collections.Generic;

namespace Bradaza.Moba.R76
{
    // 4v4 yetenekleri tek takım Potennce, bekleme ve anlık asker-vücudu limitiyle çalışır.
    public sealed class BradazaMobaPowerRulesR7619
    {
        public const int Cap = 100;
        public const int TeamBodyLimit = 12;
        public const float CastRange = 25f;
        public const float TeamCooldown = 60f;
        public const float ReservationSeconds = 8f;
        public enum Kind { Tree, Army, Frost, Lugorid, Dragon, Dead, Rock = Tree }

        /// <summary>
        /// Fixed data for one summon: Cost in points, Count of bodies the caller must produce for
        /// Commit, and Seconds of lifetime after Commit. Height is used as the target visual height
        /// when models are captured.
        /// </summary>
        public sealed class Power
        {
            public readonly Kind Kind;
            public readonly string Name;
            public readonly string Description;
            public readonly int Cost, Count, Seconds;
            public readonly float Health, Damage, Height, Range;

            public Power(
                Kind kind,
                string name,
                string description,
                int cost,
                int count,
                int seconds,
                float health,
                float damage,
                float height,
                float range)
            {
                Kind = kind;
                Name = name;
                Description = description;
                Cost = cost;
                Count = count;
                Seconds = seconds;
                Health = health;
                Damage = damage;
                Height = height;
                Range = range;
            }
        }

        /// <summary>
        /// An index into this array is the power number used by Block, Reserve and
        /// Ticket.PowerIndex. Every Count here is at most TeamBodyLimit, so the limit check in
        /// Reserve passes for each entry as listed.
        /// </summary>
        public static readonly Power[] Catalog =
        {
            new Power(
                Kind.Tree,
                "Ağaç Lideri",
                "Dayanıklı öncü · Taş atışı",
                20,
                1,
                30,
                2200f,
                130f,
                4.2f,
                12f),
            new Power(
                Kind.Army,
                "Takviye Ordusu",
                "12 gerçek piyade · Yakın dövüş",
                25,
                12,
                25,
                380f,
                34f,
                2.1f,
                2.2f),
            new Power(
                Kind.Frost,
                "Buz İblisi",
                "Alan darbesi · %25 yavaşlatma, 2 sn",
                30,
                1,
                25,
                2000f,
                155f,
                4.0f,
                3.6f),
            new Power(
                Kind.Lugorid,
                "Lugorid",
                "Kılıç · Ateş kırbacı · Alan nefesi",
                35,
                1,
                25,
                2100f,
                145f,
                4.1f,
                12f),
            new Power(
                Kind.Dragon,
                "Kızıl Ejderha",
                "Uçuş · Alan hasarlı alev topu",
                40,
                1,
                20,
                1800f,
                180f,
                3.5f,
                17f),
            new Power(
                Kind.Dead,
                "Ölüler Ordusu",
                "8 ruh askeri · Büyü hasarı",
                45,
                8,
                20,
                480f,
                65f,
                2.2f,
                2.4f),
        };

        /// <summary>
        /// Point balance per side. Only Begin resets it, so points survive Finish.
        /// </summary>
        readonly int[] points = new int[2];
        /// <summary>
        /// Time per side before which a new call is refused. Commit sets it, for example a commit
        /// at 10 blocks calls until 70.
        /// </summary>
        readonly float[] ready = new float[2];

        /// <summary>
        /// Record of one side's call. Before Commit it is a reservation that ends at ReservedUntil.
        /// After Commit, Active is true, Bodies counts the living bodies and Expires ends the call.
        /// </summary>
        public sealed class Ticket
        {
            public long Id;
            public int Side;
            public int PowerIndex;
            public int Bodies;
            public bool Active;
            public float Expires;
            public float ReservedUntil;
        }

        /// <summary>
        /// Slot holding the one ticket each side may have. Null means the side is free, and the
        /// object in the slot is what Current compares against.
        /// </summary>
        readonly Ticket[] groups = new Ticket[2];
        /// <summary>
        /// Death keys that have already paid out. Begin is the only place that clears them.
        /// </summary>
        readonly HashSet<long> deaths = new HashSet<long>();
        /// <summary>
        /// Ticket id counter. Begin does not reset it, so ids keep rising across sessions of the
        /// same instance.
        /// </summary>
        long serial;

        public bool Running { get; private set; }

        public void Begin()
        {
            // Dropping the old tickets first makes tickets from the previous session fail Current.
            Finish();
            Running = true;
            points[0] = points[1] = 0;
            ready[0] = ready[1] = 0f;
            deaths.Clear();
        }

        public void Finish()
        {
            Running = false;
            // Only tickets are dropped here. Points, cooldowns and recorded deaths stay until the
            // next Begin.
            groups[0] = groups[1] = null;
        }

        public int Points(int side)
        {
            return ValidSide(side) ? points[side] : 0;
        }

        public Ticket Group(int side)
        {
            return ValidSide(side) ? groups[side] : null;
        }

        public float Cooldown(int side, float now)
        {
            return ValidSide(side) ? Math.Max(0f, ready[side] - now) : 0f;
        }

        public float Remaining(Ticket ticket, float now)
        {
            // A pending reservation or a stale ticket reports zero, even if its times lie in the
            // future.
            return Current(ticket) && ticket.Active ? Math.Max(0f, ticket.Expires - now) : 0f;
        }

        static bool ValidSide(int side)
        {
            return side == 0 || side == 1;
        }

        bool Current(Ticket ticket)
        {
            // Compares by reference, not by Id. A ticket that Tick, Cancel, Finish or BodyRemoved
            // has removed is no longer current.
            return ticket != null && ValidSide(ticket.Side) && groups[ticket.Side] == ticket;
        }

        static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n);
        }

        public bool Reward(long deathKey, int side, int amount)
        {
            if (!Running || !ValidSide(side) || deathKey <= 0 || amount <= 0)
                return false;
            // HashSet.Add returns false for a key that is already present, so a repeated death is
            // refused before any points change.
            if (!deaths.Add(deathKey))
                return false;
            // The sum is taken in long so a huge amount cannot overflow before the clamp. For
            // example, 90 points plus 30 gives 100, not 120.
            points[side] = (int)Math.Min(Cap, (long)points[side] + amount);
            return true;
        }

        public void Tick(float now)
        {
            if (!Finite(now))
                return;
            for (int i = 0; i < 2; i++)
            {
                var group = groups[i];
                // An active ticket ends at Expires and a pending one ends at ReservedUntil. An
                // expired reservation is dropped at no cost because nothing was spent.
                if (group != null &&
                    now >= (group.Active ? group.Expires : group.ReservedUntil))
                    groups[i] = null;
            }
        }

        /// <summary>
        /// Returns null when the side may call this power now, otherwise a message. The checks run
        /// in a fixed order, so only the first failing reason is reported.
        /// </summary>
        public string Block(int side, int power, float now)
        {
            if (!Running)
                return "Önce 4v4 antrenmanını başlat.";
            if (!Finite(now) || !ValidSide(side) || power < 0 || power >= Catalog.Length)
                return "Geçersiz çağrı.";
            // Tick runs before the slot check so that an expired ticket does not block a new call.
            Tick(now);
            if (groups[side] != null)
                return groups[side].Active
                    ? "Takımının çağrısı hâlâ aktif."
                    : "Takımın bir çağrı hazırlıyor.";
            if (now < ready[side])
                return "Takım bekleme süresi: " +
                    ((int)Math.Ceiling(ready[side] - now)).ToString() +
                    " sn.";
            if (points[side] < Catalog[power].Cost)
                return "Takımın " +
                    (Catalog[power].Cost - points[side]).ToString() +
                    " güç puanına daha ihtiyacı var.";
            return null;
        }

        public bool Reserve(int side, int power, float now, out Ticket ticket, out string reason)
        {
            ticket = null;
            reason = Block(side, power, now);
            if (reason != null)
                return false;
            if (Catalog[power].Count > TeamBodyLimit)
            {
                reason = "Çağrı takım sınırını aşıyor.";
                return false;
            }
            // The reservation takes the slot but spends no points and starts no cooldown. Commit
            // does both.
            ticket = new Ticket
            {
                Id = ++serial,
                Side = side,
                PowerIndex = power,
                ReservedUntil = now + ReservationSeconds
            };
            groups[side] = ticket;
            return true;
        }

        // Puan ve bekleme yalnız fiilen üretilen gerçek gövde sayısındadır.
        public bool Commit(Ticket ticket, int preparedBodies, float now)
        {
            // Commit must come while the ticket is still pending and before ReservedUntil. A late
            // or repeated Commit returns false and leaves the points untouched.
            if (!Running || !Finite(now) || !Current(ticket) || ticket.Active ||
                now >= ticket.ReservedUntil)
                return false;
            var power = Catalog[ticket.PowerIndex];
            if (preparedBodies != power.Count || points[ticket.Side] < power.Cost)
                return false;
            // Example: Army committed at now 10 with 30 points leaves 5 points, sets ready to 70
            // and Expires to 35.
            points[ticket.Side] -= power.Cost;
            ready[ticket.Side] = now + TeamCooldown;
            ticket.Active = true;
            ticket.Bodies = preparedBodies;
            ticket.Expires = now + power.Seconds;
            return true;
        }

        public void Cancel(Ticket ticket)
        {
            // Only a pending reservation can be cancelled. An active call ends through BodyRemoved
            // or Tick.
            if (Current(ticket) && !ticket.Active)
                groups[ticket.Side] = null;
        }

        // Ölüm, geri dönüş ya da temizleme; toplu gruba bir düşüş uygular.
        public void BodyRemoved(Ticket ticket)
        {
            if (!Current(ticket) || !ticket.Active)
                return;
            // When the last counted body goes, the slot is freed at once, but the side still waits
            // out the cooldown set in Commit.
            if (--ticket.Bodies <= 0)
                groups[ticket.Side] = null;
        }
    }
}
