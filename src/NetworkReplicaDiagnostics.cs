using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    // What this client saw of the opponent's replicas over a game: arrival gaps
    // (NetGapAccounting), their excess over the sender's own spacing, and the inbound batches.
    // The room callbacks run the observation; a game without one gives none.
    internal static class NetworkReplicaDiagnostics
    {
        internal struct ObsSnapshot
        {
            internal long Gap300, Gap750, Gap1500, MaxGapMs;
            internal long Excess150, MaxExcessMs;
            internal long PayloadEqualGaps, ReceiverFrameGaps, PhoenixIntervals, Batches;
        }

        private static bool _haveObs;
        private static ObsSnapshot _obs;

        // An excess of the arrival gap over the sender's own spacing from this size on is the
        // network's, not the sender's.
        private const int Excess150Ms = 150;
        // Replicas that stopped this long ago no longer show a battle running.
        private const long BattleQuietMs = 1000;

        private sealed class Receipt
        {
            internal long AtMs;
            internal int Stamp;
            internal int Frame;
            internal Vector2 Pos;
        }

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly Dictionary<int, Receipt> _last = new Dictionary<int, Receipt>();
        private static readonly NetJitterBudgetCore _jitter = new NetJitterBudgetCore();
        private static NetGapAccounting.Bins _bins;
        private static bool _observing;
        private static int _game = -1;
        private static long _lastArrivalMs = -BattleQuietMs;

        // Whether the observation sees a battle running: a game is tracked and the opponent's
        // replicas are still arriving.
        internal static bool BattleActive
        {
            get { return _observing && GameStateWatcher.IsTracking && Clock.ElapsedMilliseconds - _lastArrivalMs < BattleQuietMs; }
        }

        internal static bool TryGetOpponentGameObs(out ObsSnapshot snap)
        {
            snap = _obs;
            return _haveObs;
        }

        // A joined room starts a fresh observation: no receipt, gap or credit carries over.
        internal static void OnRoomJoined()
        {
            _observing = true;
            _jitter.ResetRoom();
            StartGame(GameStateWatcher.GamesStarted);
        }

        // The leave closes the observation: the quiet tail still open at the exit counts when a
        // game was running, and the room's summary is logged once (the disconnect and the leave
        // both report it).
        internal static void OnRoomLeft()
        {
            if (!_observing) return;
            _observing = false;
            bool gameActive = _haveObs, gameEnded = GameManager.instance == null || !GameManager.instance.isPlaying;
            if (NetGapAccounting.RoomExitGapIsMeasurable(gameActive, gameEnded))
            {
                long now = Clock.ElapsedMilliseconds;
                foreach (Receipt r in _last.Values)
                    NetGapAccounting.FlushOpenGap(ref _bins, (int)System.Math.Min(int.MaxValue, now - r.AtMs));
                CopyBins();
            }
            _last.Clear();
            Plugin.Log.LogInfo("[NET-OBS] room left: gap300=" + _obs.Gap300 + " gap750=" + _obs.Gap750 + " gap1500=" + _obs.Gap1500
                + " maxGapMs=" + _obs.MaxGapMs + " excess150=" + _obs.Excess150 + " maxExcessMs=" + _obs.MaxExcessMs
                + " batches=" + _obs.Batches + _jitter.SummaryFields());
        }

        private static void StartGame(int game)
        {
            _game = game;
            _last.Clear();
            _bins.Clear();
            _obs = default(ObsSnapshot);
            _haveObs = false;
            _jitter.ResetLines();
        }

        // One position replica of a remote fighter arrived (the sender's server stamp, its
        // payload, and whether its fighter lies dead waiting to revive).
        internal static void OnArrival(int actor, int senderStamp, Vector2 pos, bool senderDead)
        {
            if (!_observing) return;
            if (GameStateWatcher.GamesStarted != _game) StartGame(GameStateWatcher.GamesStarted);
            long now = Clock.ElapsedMilliseconds;
            _lastArrivalMs = now;
            _haveObs = true;
            Receipt r;
            if (!_last.TryGetValue(actor, out r))
            {
                _last[actor] = new Receipt { AtMs = now, Stamp = senderStamp, Frame = Time.frameCount, Pos = pos };
                _obs.Batches++;
                return;
            }
            if (r.Frame != Time.frameCount) _obs.Batches++;
            int arrivalGap = (int)System.Math.Min(int.MaxValue, now - r.AtMs);
            int senderGap = unchecked(senderStamp - r.Stamp);
            int measured = NetGapAccounting.Record(ref _bins, arrivalGap, senderGap);
            if (NetGapAccounting.ExcessUsable(arrivalGap, senderGap))
            {
                int excess = arrivalGap - senderGap;
                if (excess >= Excess150Ms) _obs.Excess150++;
                if (excess > _obs.MaxExcessMs) _obs.MaxExcessMs = excess;
                if (measured >= NetGapAccounting.Gap300Ms) Jitter(actor, arrivalGap, senderGap, excess);
            }
            if (measured >= NetGapAccounting.Gap300Ms)
            {
                // What the long gap was: a sender that had nothing new to say, this client's own
                // long frame, or a fighter lying dead until it revives.
                if (pos == r.Pos) _obs.PayloadEqualGaps++;
                if (Time.unscaledDeltaTime * 1000f >= NetGapAccounting.Gap300Ms) _obs.ReceiverFrameGaps++;
                if (senderDead) _obs.PhoenixIntervals++;
            }
            CopyBins();
            r.AtMs = now; r.Stamp = senderStamp; r.Frame = Time.frameCount; r.Pos = pos;
        }

        private static void Jitter(int actor, int arrivalGap, int senderGap, int excess)
        {
            bool reserve;
            if (_jitter.Offer(actor, arrivalGap, senderGap, excess, _game, out reserve))
                Plugin.Log.LogInfo("[NET-JITTER] a" + actor.ToString(CultureInfo.InvariantCulture) + " gapMs=" + arrivalGap.ToString(CultureInfo.InvariantCulture)
                    + " senderMs=" + senderGap.ToString(CultureInfo.InvariantCulture) + " excessMs=" + excess.ToString(CultureInfo.InvariantCulture)
                    + " game=" + _game.ToString(CultureInfo.InvariantCulture) + " credit=" + (reserve ? "reserve" : "routine"));
        }

        private static void CopyBins()
        {
            _obs.Gap300 = _bins.Gap300;
            _obs.Gap750 = _bins.Gap750;
            _obs.Gap1500 = _bins.Gap1500;
            _obs.MaxGapMs = _bins.MaxArrivalGapMs;
        }
    }

    // The arrivals the observation counts: each position replica read from another client.
    [HarmonyPatch(typeof(SyncPlayerMovement), "OnPhotonSerializeView")]
    internal static class NetworkReplicaDiagnostics_ArrivalPatch
    {
        [HarmonyPostfix]
        private static void Postfix(SyncPlayerMovement __instance, PhotonStream stream, PhotonMessageInfo info)
        {
            try
            {
                if (stream == null || !stream.IsReading || info.Sender == null || info.Sender.IsLocal) return;
                var packages = __instance.syncPackages;
                if (packages == null || packages.Count == 0) return;
                CharacterData data = __instance.GetComponent<CharacterData>();
                NetworkReplicaDiagnostics.OnArrival(info.Sender.ActorNumber, info.SentServerTimestamp,
                    packages[packages.Count - 1].pos, data != null && data.dead);
            }
            catch { }
        }
    }
}
