using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    // Poison damage over time, v3: the victim's owner runs the one authoritative stream of ticks
    // and every other client applies that stream through its ledger, so all clients agree on each
    // tick. It runs only while an activation of the whole roster stands; otherwise poison stays
    // vanilla. The decisions live in the cores (ActivationCore, ClaimCore, PoisonLedgerCore,
    // PointRetainer, StreamSend, EpochInbox, V3LineLog); this class joins them to the game and the wire.
    internal static class PoisonSync
    {
        // The player property that says a client runs this protocol, and the RPC its messages ride.
        internal const string CapKey = "cr_poison3";
        private const string Rpc = "RPCA_PoisonV3";
        // The plain stream messages beside V3Wire's: [0]=0 [1]=2 view stream blocked0 sliceX sliceY
        // r g b attacker lethal damageSource, and [0]=1 [1]=2 view stream tick blocked.
        private const byte TypeHeader = 0, TypeTick = 1;
        // A claim the victim's owner has not answered with its stream by then is reported silent.
        private const long SilenceMs = 3000;

        // Set by each patch class once it is attached; the capability needs them all.
        internal static bool ReviveFenceLive, RpcStampLive, PhoenixBoundaryLive, DeathFlushLive,
            HitBracketLive, PoisonArmLive, PatchesLive, PointBoundaryLive;

        private static readonly PoisonLedgerCore Ledger = new PoisonLedgerCore();
        private static readonly ClaimCore Claims = new ClaimCore();
        private static readonly ActivationCore Activation = new ActivationCore();
        private static readonly EpochInbox Inbox = new EpochInbox();
        private static readonly PointRetainer Retainer = new PointRetainer();
        private static readonly V3LineLog Lines = new V3LineLog();
        private static readonly Dictionary<long, StreamSend> Sends = new Dictionary<long, StreamSend>();
        private static readonly Dictionary<long, Armed> Arms = new Dictionary<long, Armed>();
        private static readonly Dictionary<int, int> ViewGeneration = new Dictionary<int, int>();
        private static readonly Stack<Effect> Effects = new Stack<Effect>();
        private static readonly Applier Apply = new Applier();
        private static string _room;
        private static bool _revoked, _on;
        private static string _offWhy = "no-activation";
        private static string _offered;
        private static int _aid, _effectToken, _hitDepth, _claimStart, _summarySeq;
        // A damage over time that no poison effect started gets a stream of its own (negative).
        private static int _ownStreams;
        private static long _rosterChangedMs;
        private static int _contained;
        private static ClaimFacts _facts;

        private static long NowMs => (long)(Time.realtimeSinceStartup * 1000f);
        private static int LocalActor => PhotonNetwork.LocalPlayer.ActorNumber;

        private static bool AllPatchesLive =>
            ReviveFenceLive && RpcStampLive && PhoenixBoundaryLive && DeathFlushLive && HitBracketLive && PoisonArmLive && PatchesLive && PointBoundaryLive;

        // Per frame: a new room starts clean, every fighter carries the relay, and the capability
        // is published while the mod runs and every hook is attached.
        internal static void Hook()
        {
            if (!PhotonNetwork.InRoom) { _room = null; return; }
            if (_room != PhotonNetwork.CurrentRoom.Name) { ClearRoom(); _room = PhotonNetwork.CurrentRoom.Name; }
            if (PlayerManager.instance != null)
                foreach (Player p in PlayerManager.instance.players)
                    if (p != null && p.GetComponent<PoisonRelay>() == null) p.gameObject.AddComponent<PoisonRelay>();
            if (_revoked || Plugin.modDisabled || !AllPatchesLive || Cap3(LocalActor)) return;
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { CapKey, V3Wire.Protocol } });
        }

        // Per frame: the master offers an activation for the settled roster, everyone evaluates
        // it, held ticks are filled while it stands, and unanswered claims are reported.
        internal static void Tick()
        {
            if (!PhotonNetwork.InRoom || PlayerManager.instance == null) return;
            long now = NowMs;
            int[] fighters = Fighters();
            LifeEpoch point = Ledger.PointEpoch;
            if (PhotonNetwork.IsMasterClient && !_revoked && !Plugin.modDisabled)
            {
                // One offer for each point and roster; a roster change clears the mark.
                string key = point + "|" + string.Join(",", fighters);
                if (key != _offered && V3Targets.ShouldOffer(fighters, Cap3, now - _rosterChangedMs >= 1000))
                {
                    _offered = key;
                    object[] m = V3Wire.Activate(++_aid, fighters, point);
                    Send(m, null);
                    OnActivate(LocalActor, m);
                }
            }
            string why;
            _on = Activation.Evaluate(fighters, Cap3, now, point, out why);
            _offWhy = why;
            V3(Lines.State(_on ? "v3 " + why : "v3 off why=" + why));
            if (_on) foreach (int view in Ledger.ViewsWithPending()) Ledger.Fill(view, true, Apply);
            Claims.FlushRate(now, false);
            DrainClaimLines();
            DrainLateSilences();
        }

        // Claims unanswered past the silence time; at a point's end, every one still open.
        internal static void DrainLateSilences() { Silences(SilenceMs); }
        internal static void ReportUnansweredSilences() { Silences(0); }

        private static void Silences(long olderThanMs)
        {
            long now = NowMs;
            foreach (Armed a in new List<Armed>(Arms.Values))
                if (now - a.SentMs >= olderThanMs)
                {
                    Arms.Remove(PoisonLedgerCore.Key(a.Victim, a.Proj));
                    V3("silence c=" + ClaimLine.N(a.ClaimId) + " proj=" + ClaimLine.N(a.Proj) + " victim=" + ClaimLine.N(a.Victim)
                        + " arm=" + SilentArm.Label(a.Arm) + " after=" + ClaimLine.N(now - a.SentMs) + "ms");
                }
        }

        internal static void RevokeCapability()
        {
            _revoked = true;
            _on = false;
            if (PhotonNetwork.InRoom) PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { CapKey, null } });
            Plugin.Log.LogInfo("[POISON-SYNC] capability revoked");
        }

        internal static bool CapableVictim(PhotonView view)
        {
            return _on && view.Owner != null && Cap3(view.Owner.ActorNumber);
        }

        // ---- the hit and the poison effect ----

        internal static void HitEnter(ProjectileHit ph) { _hitDepth++; }
        internal static void HitExit(ProjectileHit ph) { if (_hitDepth > 0) _hitDepth--; }

        // On the victim's owner the effect starts a stream once per hit, whichever of the claim and
        // the broadcast hit comes first; on the shooter it arms a claim to the victim's owner.
        internal static bool PoisonEffectEnter(RayHitPoison rp, HitInfo hit, out int token)
        {
            token = 0;
            PhotonView victim = hit != null && hit.transform != null ? hit.transform.GetComponent<PhotonView>() : null;
            ProjectileHit ph = rp.GetComponentInParent<ProjectileHit>();
            PhotonView proj = ph != null ? ph.GetComponent<PhotonView>() : null;
            if (victim == null || proj == null || !_on) return true;
            RayHitPoison[] children = ph.GetComponentsInChildren<RayHitPoison>(false);
            int child = Array.IndexOf(children, rp);
            long instance = proj.gameObject.GetInstanceID();
            if (victim.IsMine)
            {
                int arm = _claimStart;
                if (arm == 0)
                {
                    if (!Claims.TryStart(instance, victim.ViewID, StartPath.Broadcast)) return false;
                    arm = SilentArm.Broadcast;
                }
                token = ++_effectToken;
                Effects.Push(new Effect { Token = token, Stream = proj.ViewID + child, Arm = arm });
                return true;
            }
            bool shooter = _hitDepth > 0 && ph.ownPlayer != null && ph.ownPlayer.data != null && ph.ownPlayer.data.view != null && ph.ownPlayer.data.view.IsMine;
            if (shooter && child == 0 && victim.Owner != null)
            {
                LifeEpoch fence;
                bool known = Ledger.FenceOf(victim.ViewID, out fence);
                int claimId, hitTs;
                if (!PoisonRpcStampPatch.TryFor(proj.ViewID, out hitTs)) hitTs = PhotonNetwork.ServerTimestamp;
                string r = Claims.ShooterArm(_on, _offWhy, Activation.IsAcked(victim.Owner.ActorNumber), known, instance, victim.ViewID, NowMs, out claimId);
                if (r == null)
                    r = Send(V3Wire.Claim(victim.ViewID, proj.ViewID, claimId, hitTs, (byte)children.Length, fence), victim.Owner) ? "sent" : "send-failed";
                Plugin.Log.LogInfo(ClaimLine.Arm(LocalActor, claimId, proj.ViewID, victim.ViewID, ClaimLine.Outcome(r)));
                if (r == "sent")
                    Arms[PoisonLedgerCore.Key(victim.ViewID, proj.ViewID)] = new Armed { ClaimId = claimId, Proj = proj.ViewID, Victim = victim.ViewID, Arm = claimId, SentMs = NowMs };
            }
            return true;
        }

        internal static void PoisonEffectExit(int token)
        {
            if (token != 0 && Effects.Count > 0 && Effects.Peek().Token == token) Effects.Pop();
        }

        // A fault in the arm prefix lets the vanilla effect run: its damage over time still goes
        // through the scheduler, so the sync keeps it.
        internal static bool PrefixFaultDecision(Exception e)
        {
            if (!ClaimStartFault("prefix", e)) Plugin.Log.LogWarning("[POISON-SYNC] arm prefix fault: " + e.GetType().Name);
            return true;
        }

        // A fault before any claim started saturates the claim core, so no claim starts half-made.
        internal static bool ClaimStartFault(string where, Exception e)
        {
            if (!Claims.FaultBeforeStart()) return false;
            Plugin.Log.LogWarning("[POISON-CLAIM] " + where + " " + ClaimLine.StartFault(e.GetType().Name) + " " + Claims.SaturatedState());
            return true;
        }

        // ---- the damage over time ----

        // Slices are rounded to 1/256 so every client adds exactly the same numbers.
        internal static float Quantise(float v) { return (float)Math.Round(v * 256f) / 256f; }

        // Runs a coroutine so that a fault inside it ends it alone and is logged once.
        internal static IEnumerator ClaimContained(IEnumerator inner, string what)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    _contained++;
                    Plugin.Log.LogWarning("[POISON-SYNC] " + what + " contained " + e.GetType().Name);
                    yield break;
                }
                yield return current;
            }
        }

        // The vanilla damage over time plays its sound each tick; the scheduler replaces it, so
        // the cadence is kept here on every client (the sound object is the game's and opaque).
        internal static IEnumerator LocalTickSound(DamageOverTime dot, CharacterData data, object sound, float magnitude, float time, float interval)
        {
            int ticks = Mathf.RoundToInt(time / interval);
            for (int k = 0; k < ticks && dot != null && !data.dead; k++) yield return new WaitForSeconds(interval);
        }

        // The owner's stream: each tick lands on the victim here and goes to the others, then the
        // summary closes it for every holder. Captured now: the effect is popped before it runs.
        internal static IEnumerator AuthoritativeDot(DamageOverTime dot, CharacterData data, PhotonView view, Vector2 damage,
            float time, float interval, Color color, Player damagingPlayer, bool lethal, int damageSource)
        {
            Effect fx = Effects.Count > 0 ? Effects.Peek() : null;
            int ticks = Mathf.RoundToInt(time / interval);
            var p = new Payload
            {
                Slice = new Vector2(Quantise(damage.x / ticks), Quantise(damage.y / ticks)),
                Color = color,
                Attacker = OwnerOf(damagingPlayer) != null ? OwnerOf(damagingPlayer).ActorNumber : -1,
                Lethal = lethal,
                Source = (byte)damageSource,
            };
            return Stream(dot, data, view.ViewID, fx != null ? fx.Stream : -(++_ownStreams), fx != null ? fx.Arm : 0, ticks, interval, p);
        }

        private static IEnumerator Stream(DamageOverTime dot, CharacterData data, int view, int stream, int arm, int ticks, float interval, Payload p)
        {
            LifeEpoch life = LifeOf(view);
            int[] present = Fighters();
            var others = new List<int>(present);
            others.Remove(LocalActor);
            Kept kept = Retainer.Begin(view, stream, Ledger.PointEpoch, life, V3Targets.Capable(others.ToArray(), Cap3), present, p);
            var send = new StreamSend(view, kept);
            long key = PoisonLedgerCore.Key(view, stream);
            Sends[key] = send;
            send.AfterLife(Retainer, Send(V3Wire.Life(view, stream, life), null));
            V3("stream view=" + ClaimLine.N(view) + " s=" + ClaimLine.N(stream) + " ticks=" + ClaimLine.N(ticks) + " " + SilentArm.Label(arm));
            StreamSend open;
            for (int k = 0; k < ticks && Sends.TryGetValue(key, out open) && open == send && !send.Retired && dot != null; k++)
            {
                bool blocked = data.dead;
                if (!blocked) Land(view, p);
                object[] m = k == 0
                    ? new object[] { TypeHeader, V3Wire.Protocol, view, stream, blocked, p.Slice.x, p.Slice.y, p.Color.r, p.Color.g, p.Color.b, p.Attacker, p.Lethal, p.Source }
                    : new object[] { TypeTick, V3Wire.Protocol, view, stream, k, blocked };
                bool sent = send.MaySendTick && Send(m, null);
                if (k == 0) send.AfterHeader(Retainer, sent);
                send.AfterTick(k, blocked, sent);
                yield return new WaitForSeconds(interval);
            }
            if (Sends.TryGetValue(key, out open) && open == send) Close(key, send, "end");
        }

        // The summary to every holder still present; the copy stays retained for a newcomer.
        private static void Close(long key, StreamSend send, string why)
        {
            Sends.Remove(key);
            Kept k = send.Kept;
            if (k == null) return;
            int sent = 0;
            object[] m = Summary(k);
            foreach (int actor in PointRetainer.CloseTargets(k, Fighters(), LocalActor))
                if (Send(m, Actor(actor))) sent++;
            V3("close view=" + ClaimLine.N(send.View) + " s=" + ClaimLine.N(k.Stream) + " committed=" + ClaimLine.N(k.Committed.Count)
                + " blocked=" + ClaimLine.N(k.Blocked.Count) + " to=" + ClaimLine.N(sent) + " why=" + why);
        }

        private static object[] Summary(Kept k)
        {
            var p = (Payload)k.Payload;
            return V3Wire.Summary(k.View, k.Stream, k.Life, p.Slice.x, p.Slice.y, p.Color.r, p.Color.g, p.Color.b, p.Attacker, p.Lethal,
                p.Source, k.Ticks, PoisonLedgerCore.Mask(k.Committed, k.Ticks), PoisonLedgerCore.Mask(k.Blocked, k.Ticks), ++_summarySeq);
        }

        // A non-owner's copy: it applies nothing itself (the owner's stream does) and, when the
        // damage over time is over, fills what is held and says how much of it landed.
        internal static IEnumerator ShadowDot(DamageOverTime dot, CharacterData data, PhotonView view, Vector2 damage, float time, float interval)
        {
            int id = view.ViewID, gen = Generation(id);
            yield return new WaitForSeconds(time + interval);
            if (gen != Generation(id)) yield break;
            int filled = Ledger.Fill(id, _on, Apply);
            V3("shadow view=" + ClaimLine.N(id) + " expected=" + ClaimLine.N(Mathf.RoundToInt(time / interval)) + " filled=" + ClaimLine.N(filled));
        }

        // ---- boundaries and fences ----

        // Open state of the view is closed before its life ends: the owner's streams send their
        // summaries, and held ticks of the current life land.
        internal static void FlushOpenV3(int view)
        {
            int closed = 0;
            foreach (KeyValuePair<long, StreamSend> kv in new List<KeyValuePair<long, StreamSend>>(Sends))
                if (kv.Value.View == view) { Close(kv.Key, kv.Value, "flush"); closed++; }
            int filled = Ledger.Fill(view, _on, Apply);
            if (closed > 0 || filled > 0) V3("flush view=" + ClaimLine.N(view) + " closed=" + ClaimLine.N(closed) + " filled=" + ClaimLine.N(filled));
        }

        // The revive latches the view's boundary as its fence; records of older lives retire.
        internal static void OnLocalRevive(int view) { Ledger.OnRevive(view); }

        // Whatever still runs for the old life stops.
        internal static void ResetForView(int view)
        {
            ViewGeneration[view] = Generation(view) + 1;
            foreach (KeyValuePair<long, StreamSend> kv in new List<KeyValuePair<long, StreamSend>>(Sends))
                if (kv.Value.View == view) { kv.Value.Retire(Retainer, "reset"); Sends.Remove(kv.Key); }
            foreach (KeyValuePair<long, Armed> kv in new List<KeyValuePair<long, Armed>>(Arms))
                if (kv.Value.Victim == view) Arms.Remove(kv.Key);
        }

        internal static void NotePhoenixBoundary(HealthHandler hh)
        {
            PhotonView view = hh != null ? hh.GetComponent<PhotonView>() : null;
            if (view != null) Ledger.NotePhoenixBoundary(view.ViewID, Stamp(view.ViewID));
        }

        // A point ends: the ledger's boundary moves, the line budget starts again and the master
        // offers an activation for the new point.
        internal static void NotePointBoundary(GM_ArmsRace gm)
        {
            PhotonView view = gm != null ? gm.GetComponent<PhotonView>() : null;
            LifeEpoch before = Ledger.PointEpoch;
            Ledger.NotePointBoundary(Stamp(view != null ? view.ViewID : 0));
            V3(Lines.OnPoint(before, Ledger.PointEpoch, Activation.Epoch, Activation.Live));
            _offered = null;
        }

        // A boundary that could not be recorded makes the epochs untrustworthy: the ledger fails
        // closed for that view (every view when it is unknown) until the room ends.
        internal static void FenceNotRecorded(string why, HealthHandler hh = null)
        {
            PhotonView view = hh != null ? hh.GetComponent<PhotonView>() : null;
            int id = view != null ? view.ViewID : -1;
            Ledger.Break(id);
            Plugin.Log.LogWarning("[POISON-SYNC] " + why + " view=" + ClaimLine.N(id) + ": ledger closed");
        }

        // ---- room and roster ----

        internal static void NoteRosterChange(string why)
        {
            _rosterChangedMs = NowMs;
            _offered = null;
            Activation.OnRoomEvent("roster:" + why);
        }

        // A newcomer is served the retained streams of this point that it does not hold.
        internal static void V3RoomEvent(string what, Photon.Realtime.Player p)
        {
            Activation.OnRoomEvent(what);
            if (what != "player-entered" || p == null) return;
            int served = 0;
            foreach (int view in Retainer.Views())
                foreach (Kept k in Retainer.ReplayFor(p.ActorNumber, LocalActor, view, Ledger.PointEpoch, LifeOf(view)))
                    if (Send(V3Wire.Life(k.View, k.Stream, k.Life), p) && Send(Summary(k), p)) served++;
                    else PointRetainer.Unmark(k, p.ActorNumber);
            if (served > 0) V3("replay to=" + ClaimLine.N(p.ActorNumber) + " streams=" + ClaimLine.N(served));
        }

        internal static void V3PropsChanged(Photon.Realtime.Player target, Hashtable changed)
        {
            if (target != null && changed != null && changed.ContainsKey(CapKey)) NoteRosterChange("cap " + ClaimLine.N(target.ActorNumber));
        }

        // ---- the wire ----

        // Every message arrives here from the relay on the sender's fighter.
        internal static void Receive(Photon.Realtime.Player sender, object[] m)
        {
            if (sender == null || m == null || m.Length < 2 || !(m[0] is byte) || !Equals(m[1], V3Wire.Protocol)) return;
            byte type = (byte)m[0];
            if (type == V3Wire.TypeClaim) { Claims.Receive(sender.ActorNumber, m, NowMs, Facts, StartClaim); DrainClaimLines(); return; }
            if (type == V3Wire.TypeActivate) { OnActivate(sender.ActorNumber, m); return; }
            if (type == V3Wire.TypeAck) { Activation.OnAck(sender.ActorNumber, (int)m[3], (int)m[2]); return; }
            int view = (int)m[2], stream = (int)m[3];
            Arms.Remove(PoisonLedgerCore.Key(view, stream));
            if (type == V3Wire.TypeLife) Inbox.Note(view, stream, Epoch(m, 4));
            else if (type == TypeTick) Ledger.OnTick(view, stream, (int)m[4], (bool)m[5], _on, Apply);
            else if (type == TypeHeader)
            {
                LifeEpoch e;
                if (!Inbox.Take(view, stream, out e)) e = default(LifeEpoch);
                Ledger.OnHeader(view, stream, e, (bool)m[4], new Payload
                {
                    Slice = new Vector2((float)m[5], (float)m[6]), Color = new Color((float)m[7], (float)m[8], (float)m[9], 1f),
                    Attacker = (int)m[10], Lethal = (bool)m[11], Source = (byte)m[12],
                }, _on, Apply);
            }
            else if (type == V3Wire.TypeSummary)
                Ledger.OnSummary(view, stream, Epoch(m, 4), (int)m[14], (byte[])m[15], (byte[])m[16], new Payload
                {
                    Slice = new Vector2((float)m[6], (float)m[7]), Color = new Color((float)m[8], (float)m[9], (float)m[10], 1f),
                    Attacker = (int)m[11], Lethal = (bool)m[12], Source = (byte)m[13],
                }, _on, Apply);
        }

        private static void OnActivate(int sender, object[] m)
        {
            int master = PhotonNetwork.CurrentRoom.MasterClientId, aid = (int)m[2];
            LifeEpoch point = Epoch(m, 4);
            // A client that joined mid-game takes the room's point from the master.
            if (point.Set) Ledger.AdoptPoint(point.Ts);
            if (!Activation.OnActivate(sender, master, aid, (int[])m[3], point, NowMs)) return;
            if (!Activation.ShouldAck(Fighters(), Cap3, Ledger.PointEpoch)) return;
            Activation.NoteSelfAck();
            Activation.OnAck(LocalActor, master, aid);
            Send(V3Wire.Ack(aid, master), null);
        }

        private static void Facts(ClaimFacts f)
        {
            f.GateOn = _on;
            f.GateWhy = _offWhy;
            f.SenderAcked = Activation.IsAcked(f.Sender);
            PhotonView victim = PhotonNetwork.GetPhotonView(f.VictimView);
            f.VictimFound = victim != null;
            f.VictimIsMine = victim != null && victim.IsMine;
            CharacterData data = victim != null ? victim.GetComponent<CharacterData>() : null;
            f.Live = data != null && !data.dead;
            PhotonView proj = PhotonNetwork.GetPhotonView(f.ProjView);
            f.ProjFound = proj != null;
            if (proj != null)
            {
                f.ProjOwner = proj.Owner != null ? proj.Owner.ActorNumber : -1;
                f.PoisonChildren = proj.GetComponentsInChildren<RayHitPoison>(false).Length;
                f.ProjInstance = proj.gameObject.GetInstanceID();
            }
            f.VictimFenceKnown = Ledger.FenceOf(f.VictimView, out f.VictimEpoch);
            _facts = f;
        }

        // The shooter's claim admitted: the projectile's poison runs here on the victim, armed
        // for the claim alone, one stream a poison effect.
        private static string StartClaim(int claimId)
        {
            ClaimFacts f = _facts;
            PhotonView victim = PhotonNetwork.GetPhotonView(f.VictimView), proj = PhotonNetwork.GetPhotonView(f.ProjView);
            int children = 0, threw = 0, contained = _contained;
            string fault = null;
            _claimStart = claimId;
            try
            {
                foreach (RayHitPoison rp in proj.GetComponentsInChildren<RayHitPoison>(false))
                {
                    children++;
                    try { rp.DoHitEffect(new HitInfo { transform = victim.transform, point = victim.transform.position }); }
                    catch (Exception e) { threw++; if (fault == null) fault = e.GetType().Name; }
                }
            }
            finally { _claimStart = 0; }
            return ClaimLine.Started(children - threw, f.ProjView, children, threw, _contained - contained, fault);
        }

        private static void DrainClaimLines()
        {
            foreach (string line in Claims.Lines) Plugin.Log.LogInfo(line);
            Claims.Lines.Clear();
        }

        private static bool Send(object[] m, Photon.Realtime.Player to)
        {
            PhotonView own = LocalView();
            if (own == null) return false;
            try
            {
                if (to == null) own.RPC(Rpc, RpcTarget.Others, new object[] { m });
                else own.RPC(Rpc, to, new object[] { m });
                return true;
            }
            catch { return false; }
        }

        // ---- helpers ----

        private static void V3(string line)
        {
            line = line != null ? Lines.Note(line) : null;
            if (line != null) Plugin.Log.LogInfo("[POISON-SYNC] " + line);
        }

        private static bool Cap3(int actor)
        {
            Photon.Realtime.Player p = Actor(actor);
            return p != null && Equals(p.CustomProperties[CapKey], V3Wire.Protocol);
        }

        private static Photon.Realtime.Player Actor(int actor)
        {
            Photon.Realtime.Player p;
            return PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(actor, out p) ? p : null;
        }

        // The client that owns a fighter, null for none.
        private static Photon.Realtime.Player OwnerOf(Player p)
        {
            return p != null && p.data != null && p.data.view != null ? p.data.view.Owner : null;
        }

        // The actors with a fighter in the game, sorted.
        private static int[] Fighters()
        {
            var o = new List<int>();
            if (PlayerManager.instance != null)
                foreach (Player p in PlayerManager.instance.players)
                    if (OwnerOf(p) != null && !o.Contains(OwnerOf(p).ActorNumber)) o.Add(OwnerOf(p).ActorNumber);
            o.Sort();
            return o.ToArray();
        }

        private static PhotonView LocalView()
        {
            if (PlayerManager.instance != null)
                foreach (Player p in PlayerManager.instance.players)
                    if (OwnerOf(p) != null && OwnerOf(p).IsLocal) return p.data.view;
            return null;
        }

        // A view's life is its fence: the boundary its last revive latched.
        private static LifeEpoch LifeOf(int view)
        {
            LifeEpoch e;
            return Ledger.FenceOf(view, out e) ? e : default(LifeEpoch);
        }

        private static LifeEpoch Epoch(object[] m, int at)
        {
            return (bool)m[at + 1] ? LifeEpoch.At((int)m[at]) : default(LifeEpoch);
        }

        // The server time of the RPC that runs for this view, else now.
        private static int Stamp(int view)
        {
            int ts;
            return PoisonRpcStampPatch.TryFor(view, out ts) ? ts : PhotonNetwork.ServerTimestamp;
        }

        private static int Generation(int view)
        {
            int g;
            return ViewGeneration.TryGetValue(view, out g) ? g : 0;
        }

        // A tick lands as the vanilla damage over time lands it.
        private static void Land(int view, Payload p)
        {
            PhotonView pv = PhotonNetwork.GetPhotonView(view);
            HealthHandler hh = pv != null ? pv.GetComponent<HealthHandler>() : null;
            if (hh == null) return;
            Photon.Realtime.Player attacker = Actor(p.Attacker);
            Player by = null;
            if (attacker != null && PlayerManager.instance != null)
                foreach (Player f in PlayerManager.instance.players)
                    if (OwnerOf(f) == attacker) by = f;
            hh.DoDamage(p.Slice, pv.transform.position, p.Color, null, by, false, p.Lethal);
        }

        private static void ClearRoom()
        {
            Ledger.Clear(); Claims.Clear(); Activation.Clear(); Inbox.Clear(); Retainer.Clear(); Lines.Reset();
            Sends.Clear(); Arms.Clear(); ViewGeneration.Clear(); Effects.Clear();
            _on = false; _offered = null; _offWhy = "no-activation";
        }

        private sealed class Payload
        {
            internal Vector2 Slice;
            internal Color Color;
            internal int Attacker;
            internal bool Lethal;
            internal byte Source;
        }

        private sealed class Effect
        {
            internal int Token, Stream, Arm;
        }

        private sealed class Armed
        {
            internal int ClaimId, Proj, Victim, Arm;
            internal long SentMs;
        }

        // Received ticks land on the victim's copy here, live or filled in later.
        private sealed class Applier : ILedgerApplier
        {
            public void Regular(PoisonLedgerCore.Rec r, int tick) { Land(r.View, (Payload)r.Payload); }
            public void Corrective(PoisonLedgerCore.Rec r, int tick) { Land(r.View, (Payload)r.Payload); }
        }
    }

    // Carries the v3 messages: each client sends on its own fighter's view.
    internal sealed class PoisonRelay : MonoBehaviour
    {
        private void RPCA_PoisonV3(object[] m, PhotonMessageInfo info)
        {
            HookGuard.Run(() => PoisonSync.Receive(info.Sender, m));
        }
    }
}
