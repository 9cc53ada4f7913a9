using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds {
    /// <summary>
    /// Pure helpers for hit evidence: the per-point and per-game tallies, block
    /// behaviour, the damage/force pairing, the two game-end outcome readers,
    /// and the wording of the log lines.
    /// </summary>
    internal static class HitEvidenceCore {
        /// <summary>A damage message and a force message are one hit when their times differ by at most this.</summary>
        internal const float PAIR_WINDOW_S = 0.25f;
        /// <summary>Inner edge of the block buckets: a damage message this soon after a block.</summary>
        internal const float BLOCK_WINDOW_S = 0.3f;
        /// <summary>The blocked-then-later-hit bucket's outer edge.</summary>
        internal const float BLOCK_NEAR_S = 0.6f;
        /// <summary>Per-kind memory: times kept, each side.</summary>
        internal const int TIMES_CAP = 2048;
        /// <summary>Provenance memory: projectile identities per game.</summary>
        internal const int PROJ_CAP = 8192;

        /// <summary>Where a damage message lands relative to the last block on that victim.</summary>
        internal enum BlockBucket { Inside, Near, Later, Never }

        /// <summary>
        /// Not blocking this point wins over sinceBlock, so its value is never read then. The edges
        /// are half-open: exactly 0.3 is Near and exactly 0.6 is Later.
        /// </summary>
        internal static BlockBucket Bucket(bool blockedThisPoint, float sinceBlock) {
            if (!blockedThisPoint) return BlockBucket.Never;
            // NaN fails every comparison below and would silently fall through to Later, so it is
            // rejected instead.
            if (float.IsNaN(sinceBlock)) throw new ArgumentException("sinceBlock is NaN");
            if (sinceBlock < BLOCK_WINDOW_S) return BlockBucket.Inside;
            if (sinceBlock < BLOCK_NEAR_S) return BlockBucket.Near;
            return BlockBucket.Later;
        }

        /// <summary>
        /// Merge-count two ascending time lists. A damage time and a force time pair when
        /// |a-b| <= window; each time takes part in at most one pair, and every time left
        /// over is counted alone on its own side.
        /// </summary>
        internal static void Pair(IList<float> damage, IList<float> force, float window,
                                 out int paired, out int damageAlone, out int forceAlone) {
            // Pair is a greedy two-pointer merge, so both lists must be ascending; Ascending
            // rejects anything else rather than miscounting.
            if (damage == null || force == null) throw new ArgumentNullException();
            // Written as !(>=) so that a NaN window is refused as well as a negative one.
            if (!(window >= 0f)) throw new ArgumentException("window");
            Ascending(damage, "damage"); Ascending(force, "force");
            paired = 0; damageAlone = 0; forceAlone = 0;
            int i = 0, j = 0;
            // Example with window 0.25, damage {1.0, 2.0} and force {1.1, 3.0}: 1.0 and 1.1 pair,
            // 2.0 is damage alone, 3.0 is force alone. The result is 1, 1, 1.
            while (i < damage.Count && j < force.Count) {
                float d = damage[i], f = force[j];
                if (Math.Abs(d - f) <= window) { paired++; i++; j++; continue; }
                // The earlier of two unmatched times cannot pair with anything later in the other
                // list, so it is counted alone and passed over.
                if (d < f) { damageAlone++; i++; } else { forceAlone++; j++; }
            }
            // Whatever one list has left after the other runs out has no partner.
            damageAlone += damage.Count - i;
            forceAlone += force.Count - j;
        }

        private static void Ascending(IList<float> t, string name) {
            for (int k = 0; k < t.Count; k++) {
                if (float.IsNaN(t[k])) throw new ArgumentException(name + " has NaN");
                if (k > 0 && t[k] < t[k - 1]) throw new ArgumentException(name + " is not ascending");
            }
        }

        /// <summary>
        /// InvariantCulture keeps the decimal point a '.' on every locale, so the log lines parse
        /// the same everywhere.
        /// </summary>
        private static string F(double v) {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal sealed class PointTally {
            internal int Direct;
            internal double DirectSum;
            internal int Converted;
            internal int Force;
            internal double ForceSum;
            internal int ForceInert;
            internal int Dot;
            internal double DotSum;
            /// <summary>
            /// Counts times not stored because the list was full. Pairing then sees only the first
            /// TIMES_CAP times per side, so paired plus the alone counts can be less than Direct
            /// plus Force.
            /// </summary>
            internal int Unchecked;
            internal readonly List<float> DirectT = new List<float>();
            internal readonly List<float> ForceT = new List<float>();

            /// <summary>
            /// Time-capped because this is remote input and Pair is a merge over the times.
            /// Count and Sum stay exact past the cap.
            /// </summary>
            internal void AddDirect(float t, float mag, bool converted) {
                Direct++; DirectSum += mag;
                if (converted) Converted++;
                // Times are appended in arrival order. This keeps DirectT ascending as Pair
                // requires, as long as callers pass a clock that does not go backwards.
                if (DirectT.Count < TIMES_CAP) DirectT.Add(t); else Unchecked++;
            }

            internal void AddForce(float t, float mag, bool inert) {
                Force++; ForceSum += mag;
                if (inert) ForceInert++;
                if (ForceT.Count < TIMES_CAP) ForceT.Add(t); else Unchecked++;
            }

            internal void AddDot(float mag) { Dot++; DotSum += mag; }

            /// <summary>
            /// Only the counts are summed. A tally that has sums but no counts cannot occur,
            /// because each Add raises a count.
            /// </summary>
            internal bool Any { get { return Direct + Force + Dot > 0; } }
        }

        /// <summary>
        /// Everything about one game from one sender: spawns, impacts, damage messages
        /// and where they fell relative to the last block.
        /// </summary>
        internal sealed class GameTally {
            internal int SpawnAmmo;
            internal int SpawnNoAmmo;
            internal int SpawnSeparate;
            internal int Impacts;
            internal int ImpactsBlocked;
            internal int DistinctAmmo;
            internal int DistinctOther;
            internal int Direct;
            /// <summary>
            /// Indexed by (int)BlockBucket, so the enum order Inside, Near, Later, Never must match
            /// the slots BlockMissLine prints.
            /// </summary>
            internal readonly int[] Buckets = new int[4];

            /// <summary>
            /// Projectiles that hit, by identity within a game. Capped: past the cap an impact
            /// is counted as overflow and the first PROJ_CAP identities keep being tested.
            /// </summary>
            internal readonly HashSet<int> Hit = new HashSet<int>();
            internal int HitOverflow;

            internal void AddImpact(int projectile, bool blocked, bool ammo) {
                // A blocked impact is counted and nothing more. It never enters Hit, so a later
                // unblocked impact from the same projectile still counts as distinct.
                if (blocked) { ImpactsBlocked++; return; }
                Impacts++;
                // A repeat impact from the same identity raises Impacts but not the distinct
                // counts.
                if (Hit.Contains(projectile)) return;
                if (Hit.Count >= PROJ_CAP) { HitOverflow++; return; }
                Hit.Add(projectile);
                if (ammo) DistinctAmmo++; else DistinctOther++;
            }

            internal bool Any {
                get {
                    // The distinct counts are left out because they only move together with
                    // Impacts.
                    return SpawnAmmo + SpawnNoAmmo + SpawnSeparate + Impacts
                         + ImpactsBlocked + Direct > 0;
                }
            }
        }

        internal static string HitRecvLine(int point, int actor, PointTally t) {
            int paired, damageAlone, forceAlone;
            // Pair runs again over the same lists in PushToSeatEvidence. It does not change the
            // lists, so both see the same numbers.
            Pair(t.DirectT, t.ForceT, PAIR_WINDOW_S, out paired, out damageAlone, out forceAlone);
            var sb = new StringBuilder("[HIT-RECV] point=");
            sb.Append(point).Append(" from=a").Append(actor)
              .Append(" direct=").Append(t.Direct).Append(" direct_sum=").Append(F(t.DirectSum))
              .Append(" converted=").Append(t.Converted)
              .Append(" force=").Append(t.Force).Append(" force_sum=").Append(F(t.ForceSum))
              .Append(" force_inert=").Append(t.ForceInert)
              .Append(" paired=").Append(paired).Append(" direct_no_force=").Append(damageAlone)
              .Append(" force_no_direct=").Append(forceAlone)
              .Append(" dot_ticks=").Append(t.Dot).Append(" dot_sum=").Append(F(t.DotSum));
            if (t.Unchecked > 0) sb.Append(" unchecked=").Append(t.Unchecked);
            return sb.ToString();
        }

        internal static string ShotObsLine(int game, int actor, GameTally g) {
            var sb = new StringBuilder("[SHOT-OBS] game=");
            sb.Append(game).Append(" from=a").Append(actor)
              .Append(" spawned_ammo=").Append(g.SpawnAmmo)
              .Append(" spawned_noammo=").Append(g.SpawnNoAmmo)
              .Append(" spawned_separate=").Append(g.SpawnSeparate)
              .Append(" hit_me_ammo=").Append(g.DistinctAmmo)
              .Append(" hit_me_other=").Append(g.DistinctOther)
              .Append(" impacts=").Append(g.Impacts)
              .Append(" impacts_blocked=").Append(g.ImpactsBlocked)
              .Append(" dmg_msgs_any_source=").Append(g.Direct)
              .Append(" observed_hit_pct=")
              .Append(g.SpawnAmmo > 0 ? F(100.0 * g.DistinctAmmo / g.SpawnAmmo) : "na");
            if (g.HitOverflow > 0) sb.Append(" overflow=").Append(g.HitOverflow);
            return sb.ToString();
        }

        internal static string BlockMissLine(int game, int actor, GameTally g) {
            var sb = new StringBuilder("[BLOCK-MISS] game=");
            sb.Append(game).Append(" from=a").Append(actor)
              .Append(" dmg_msgs_any_source=").Append(g.Direct)
              .Append(" inside_0.3=").Append(g.Buckets[0])
              .Append(" 0.3_0.6=").Append(g.Buckets[1])
              .Append(" later=").Append(g.Buckets[2])
              .Append(" never_blocked_point=").Append(g.Buckets[3]);
            return sb.ToString();
        }

        /// <summary>
        /// Whether a point-end call ended the point: true when either taken count moved,
        /// or when the original ran while the vanilla game was not already transitioning.
        /// </summary>
        internal static bool PointTaken(bool ranOriginal, bool vanillaWasTransitioning,
                                        int ffaTakenBefore, int ffaTakenAfter,
                                        int observedBefore, int observedAfter) {
            // Either counter moving is taken as proof on its own, whether or not the original ran.
            if (ffaTakenAfter != ffaTakenBefore) return true;
            if (observedAfter != observedBefore) return true;
            // If the vanilla game was already transitioning, the call overlapped an end that had
            // already happened and did not cause it.
            return ranOriginal && !vanillaWasTransitioning;
        }

        /// <summary>
        /// Whether the game is decided: on the FFA engine its own game-over flag, otherwise
        /// either side having reached the rounds needed to win the game.
        /// </summary>
        internal static bool GameDecided(bool ffaEngine, bool ffaGameOver, int p1Rounds,
                                         int p2Rounds, int roundsToWinGame) {
            // On the FFA engine the two-sided round counts are not consulted at all.
            if (ffaEngine) return ffaGameOver;
            return p1Rounds >= roundsToWinGame || p2Rounds >= roundsToWinGame;
        }
    }
}
