using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds {
    /// <summary>
    /// Per-kind ground truth about what other clients sent at the local player: damage,
    /// force, damage over time, blocks, projectile spawns and impacts, tallied per point
    /// and per game and written to the log.
    ///
    /// EVERYTHING HERE IS OBSERVATION. None of the patches sends, prevents, or changes
    /// a vanilla call's arguments.
    /// </summary>
    internal static class HitEvidence {
        // The sender of the RPC being executed, written by the ExecuteRpc patch below and
        // restored when that call finishes. 0 when unknown.
        internal static int RpcSender;

        /// <summary>
        /// Passed as the capacity of the maps made in HoldPoint and HoldGame. The initial maps use
        /// a literal 16 of their own.
        /// </summary>
        private const int ACTOR_KEY_CAP = 16;
        /// <summary>
        /// Not readonly: HoldPoint and HoldGame hand this map to a flush slot and put a fresh one
        /// here.
        /// </summary>
        private static SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally> _point
            = new SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally>(16);
        private static SeatEvidenceCore.CappedMap<int, HitEvidenceCore.GameTally> _game
            = new SeatEvidenceCore.CappedMap<int, HitEvidenceCore.GameTally>(16);
        // Whether the projectile was fired with ammo, keyed by its photon view id.
        private static readonly SeatEvidenceCore.CappedMap<int, bool> _projAmmo
            = new SeatEvidenceCore.CappedMap<int, bool>(HitEvidenceCore.PROJ_CAP);
        /// <summary>
        /// Refusal counts taken from maps before they are cleared, so Drain can report them after
        /// the maps are gone.
        /// </summary>
        private static int _refusedPoint, _refusedGame;
        private static bool _blockedThisPoint;
        private static int _games;

        private const int FLUSH_CAP = 16;
        /// <summary>
        /// A slot holds a point map or a game map, never both. The null field tells Drain which
        /// kind of line to write.
        /// </summary>
        private static readonly int[] _fNum = new int[FLUSH_CAP];
        private static readonly SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally>[] _fPoint
            = new SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally>[FLUSH_CAP];
        private static readonly SeatEvidenceCore.CappedMap<int, HitEvidenceCore.GameTally>[] _fGame
            = new SeatEvidenceCore.CappedMap<int, HitEvidenceCore.GameTally>[FLUSH_CAP];
        private static int _fCount;
        // Maps a flush slot hands on to Drain so they can be recycled instead of allocating
        // two new maps per held transition.
        private static readonly Stack<SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally>> _spareP
            = new Stack<SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally>>(FLUSH_CAP + 1);
        private static readonly Stack<SeatEvidenceCore.CappedMap<int, HitEvidenceCore.GameTally>> _spareG
            = new Stack<SeatEvidenceCore.CappedMap<int, HitEvidenceCore.GameTally>>(FLUSH_CAP + 1);
        private static int _fDropped;

        // The ceiling on the emptiness scans: bounded work whatever the size of the room.
        private const int ACTOR_SCAN_CAP = 64;

        private static int LocalActor() {
            try {
                // Any failure while reading the local player is treated as unknown (0).
                // RemoteSender then refuses nothing on that ground, because it compares against 0.
                return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            } catch { return 0; }
        }

        // Only a message from another client addresses us. A message with no sender attribution
        // is not accepted.
        private static bool RemoteSender(out int actor) {
            actor = RpcSender;
            // Zero means no ExecuteRpc is in progress. Damage applied locally, outside any RPC, is
            // therefore never attributed.
            return actor != 0 && actor != LocalActor();
        }

        // The victim is a character whose photon view is ours. A component without a
        // character, or a character without a view, is refused.
        private static bool LocalVictim(Component c, out CharacterData data) {
            data = null;
            if (c == null) return false;
            data = c.GetComponent<CharacterData>();
            return data != null && data.view != null && data.view.IsMine;
        }

        private static HitEvidenceCore.PointTally P(int actor) {
            HitEvidenceCore.PointTally t;
            if (_point.TryGetValue(actor, out t)) return t;
            // When the cap refuses the actor, null is returned and callers skip the point tally
            // only.
            if (!_point.Admit(actor)) return null;
            t = new HitEvidenceCore.PointTally();
            _point.Set(actor, t);
            return t;
        }

        private static HitEvidenceCore.GameTally G(int actor) {
            HitEvidenceCore.GameTally t;
            if (_game.TryGetValue(actor, out t)) return t;
            if (!_game.Admit(actor)) return null;
            t = new HitEvidenceCore.GameTally();
            _game.Set(actor, t);
            return t;
        }

        internal static void NoteDamage(HealthHandler hh, Vector2 damage) {
            try {
                int a;
                CharacterData c;
                // A zero damage vector is ignored here. NoteForce, by contrast, records a zero
                // force.
                if (damage == Vector2.zero || !RemoteSender(out a)
                    || !LocalVictim(hh, out c)) return;
                // Stats may be null; a null is not counted as converted to damage over time.
                bool converted = c.stats != null && c.stats.secondsToTakeDamageOver != 0f;
                var pt = P(a);
                if (pt != null) pt.AddDirect(Time.realtimeSinceStartup, damage.magnitude, converted);
                var gt = G(a);
                // A refused game slot does not undo the point tally already recorded above.
                if (gt == null) return;
                gt.Direct++;

                // With no block component, sinceBlock is treated as infinite. This lands in Later
                // when the point had a block, and in Never otherwise.
                float sb = c.block != null ? c.block.sinceBlock : float.PositiveInfinity;
                var b = HitEvidenceCore.Bucket(_blockedThisPoint, sb);
                gt.Buckets[(int)b]++;
            } catch { }
        }

        internal static void NoteForce(HealthHandler hh, Vector2 force) {
            try {
                int a;
                CharacterData c;
                if (!RemoteSender(out a) || !LocalVictim(hh, out c)) return;
                // A character not playing, or a null or unsimulated rigidbody, takes no shove:
                // the message is real but changed nothing, so it is recorded as inert.
                bool inert = !c.isPlaying || c.playerVel == null || !c.playerVel.simulated;
                var pt = P(a);
                if (pt != null) pt.AddForce(Time.realtimeSinceStartup, force.magnitude, inert);
            } catch { }
        }

        /// <summary>
        /// Damage over time dealt to the local character. Skipped when no health is removed,
        /// when the damage is zero, when the source has no photon view, and when the source
        /// is the local player.
        /// </summary>
        internal static void NoteDot(HealthHandler hh, Vector2 damage,
                                    Player damagingPlayer, bool healthRemoval) {
            try {
                CharacterData vc;
                if (!healthRemoval || damage == Vector2.zero || damagingPlayer == null
                    || !LocalVictim(hh, out vc)) return;
                // DoDamage is not an RPC, so RpcSender says nothing here. The sender is taken from
                // the owner of the damaging player's view.
                PhotonView src = damagingPlayer.data != null ? damagingPlayer.data.view : null;
                int a = src != null ? src.OwnerActorNr : 0;
                // Unknown sources and our own damage over time are not attributed to anyone.
                if (a == 0 || a == LocalActor()) return;
                var pt = P(a);
                if (pt != null) pt.AddDot(damage.magnitude);
            } catch { }
        }

        internal static void NoteBlock(Block block) {
            try {
                CharacterData c;
                // The flag is set only while the block is still fresh, under 0.3 s, when the block
                // RPC finishes. It stays set until PointEnd or GameEnd clears it.
                if (block != null && LocalVictim(block, out c)
                    && block.sinceBlock < HitEvidenceCore.BLOCK_WINDOW_S) _blockedThisPoint = true;
            } catch { }
        }

        // Fires on every peer for every spawn; only what a REMOTE client sent is recorded.
        internal static void NoteSpawn(Component init, int kind) {
            try {
                int a;
                // A spawn is counted even when it has no photon view. It then just gets no
                // provenance entry, so a later impact from it reads as non-ammo.
                if (init == null || !RemoteSender(out a)) return;
                var gt = G(a);
                if (gt != null) {
                    if (kind == 0) gt.SpawnAmmo++;
                    else if (kind == 1) gt.SpawnNoAmmo++;
                    else gt.SpawnSeparate++;
                }
                PhotonView pv = init.GetComponent<PhotonView>();
                if (pv == null) return;
                // Kinds 1 and 2 are stored as false. A later impact is then counted as
                // hit_me_other, the same as a projectile with no entry.
                _projAmmo.Set(pv.ViewID, kind == 0);
            } catch { }
        }

        /// <summary>The impact's identity - the same key the provenance map uses.</summary>
        internal static int ProjectileId(ProjectileHit ph) {
            try {
                PhotonView pv = ph != null ? ph.GetComponent<PhotonView>() : null;
                // 0 means no identity. NoteImpact drops an impact with a 0 identity.
                return pv != null ? pv.ViewID : 0;
            } catch { return 0; }
        }

        internal static void NoteImpact(int projectile, int viewID, bool wasBlocked) {
            try {
                int a;
                // A viewID of -1 is taken to mean the hit did not carry a target view.
                if (projectile == 0 || viewID == -1 || !RemoteSender(out a)) return;
                var pv = PhotonNetwork.GetPhotonView(viewID);
                // Only an impact on a character this machine owns counts.
                if (pv == null || !pv.IsMine || pv.GetComponent<CharacterData>() == null) return;
                bool ammo;
                // When the identity was never recorded, TryGetValue leaves ammo false, and the
                // impact counts as other.
                _projAmmo.TryGetValue(projectile, out ammo);
                var gt = G(a);
                if (gt != null) gt.AddImpact(projectile, wasBlocked, ammo);
            } catch { }
        }

        private static bool AnyPoint() {
            // Scan-capped: bounded work even in a large room.
            var e = _point.GetEnumerator();
            // Only the first 64 entries are looked at. Activity that exists only beyond them reads
            // as empty, and the map is cleared without being logged.
            for (int i = 0; i < ACTOR_SCAN_CAP && e.MoveNext(); i++) if (e.Current.Value.Any) return true;
            return false;
        }

        private static bool AnyGame() {
            var e = _game.GetEnumerator();
            for (int i = 0; i < ACTOR_SCAN_CAP && e.MoveNext(); i++) if (e.Current.Value.Any) return true;
            return false;
        }

        // Hold a point map with activity for Drain; when every slot is taken it is dropped and counted.
        private static void HoldPoint(int point) {
            // All slots are full: this window's tallies are thrown away. Only the drop and the
            // refused keys are counted, for Drain to report.
            if (_fCount >= FLUSH_CAP) {
                _fDropped++;
                _refusedPoint += _point.TakeRefused();
                _point.Clear();
                return;
            }
            // The live map itself is handed to the slot and nothing is copied. This is why a fresh
            // or spare map must replace it next.
            _fNum[_fCount] = point; _fPoint[_fCount] = _point; _fGame[_fCount] = null;
            _fCount++;
            _point = _spareP.Count > 0 ? _spareP.Pop()
                : new SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally>(ACTOR_KEY_CAP);
        }

        private static void HoldGame(int game) {
            if (_fCount >= FLUSH_CAP) {
                _fDropped++;
                _refusedGame += _game.TakeRefused();
                _game.Clear();
                return;
            }
            _fNum[_fCount] = game; _fPoint[_fCount] = null; _fGame[_fCount] = _game;
            _fCount++;
            _game = _spareG.Count > 0 ? _spareG.Pop()
                : new SeatEvidenceCore.CappedMap<int, HitEvidenceCore.GameTally>(ACTOR_KEY_CAP);
        }

        /// <summary>
        /// Point window reset: a point with activity is held for Drain, an empty one is cleared.
        /// </summary>
        internal static void PointEnd(int point) {
            try {
                // A point with no activity is cleared in place and never uses a slot.
                if (AnyPoint()) HoldPoint(point);
                else { _refusedPoint += _point.TakeRefused(); _point.Clear(); }
            } catch { }
            // Reset even if the holding step threw, so a block never carries over into the next
            // point.
            _blockedThisPoint = false;
        }

        /// <summary>
        /// Game window reset: hold the point and game tallies that have any activity for Drain,
        /// then clear the point, game and projectile maps.
        /// </summary>
        internal static void GameEnd(int point) {
            try {
                if (AnyPoint()) HoldPoint(point);
                if (AnyGame()) {
                    // Games are numbered only when they had activity, so the numbers in the log
                    // skip empty games.
                    _games++;
                    HoldGame(_games);
                }
            } catch { }
            // After a hold, these are already the replacement maps, so this only clears what was
            // not held.
            _refusedPoint += _point.TakeRefused();
            _refusedGame += _game.TakeRefused();
            // Projectile identities are only meaningful within one game. Clearing them keeps an
            // impact in the next game from inheriting an old ammo flag.
            _point.Clear(); _game.Clear(); _projAmmo.Clear();
            _blockedThisPoint = false;
        }

        // Logs every held slot, recycles its maps, and reports dropped flushes and keys
        // refused at the caps.
        internal static void Drain() {
            int n = _fCount;
            for (int i = 0; i < n; i++) {
                var pt = _fPoint[i];
                var gt = _fGame[i];
                int num = _fNum[i];
                // The slot fields are released before logging, so a throw cannot leave a stale map
                // in a slot that is reused.
                _fPoint[i] = null; _fGame[i] = null;
                try {
                    if (pt != null) {
                        foreach (var kv in pt)
                            if (kv.Value.Any)
                                Plugin.Log.LogInfo(HitEvidenceCore.HitRecvLine(num, kv.Key, kv.Value));
                        PushToSeatEvidence(pt);
                    }
                    if (gt != null) {
                        foreach (var kv in gt)
                            if (kv.Value.Any) {
                                Plugin.Log.LogInfo(HitEvidenceCore.ShotObsLine(num, kv.Key, kv.Value));
                                Plugin.Log.LogInfo(HitEvidenceCore.BlockMissLine(num, kv.Key, kv.Value));
                            }
                    }
                } catch { }
                // The entries were logged above, so the maps can be cleared and reused.
                if (pt != null) { _refusedPoint += pt.TakeRefused(); pt.Clear(); if (_spareP.Count <= FLUSH_CAP) _spareP.Push(pt); }
                // At most FLUSH_CAP + 1 spares are kept on each stack. Any map beyond that is left
                // for the garbage collector.
                if (gt != null) { _refusedGame += gt.TakeRefused(); gt.Clear(); if (_spareG.Count <= FLUSH_CAP) _spareG.Push(gt); }
            }
            // Every slot was emptied above, including slots whose logging threw.
            _fCount = 0;
            if (_fDropped > 0) {
                // The count is reset before logging, so a failed warning does not report the same
                // drops twice.
                int d = _fDropped; _fDropped = 0;
                try { Plugin.Log.LogWarning(
                    "[HIT-EVIDENCE] " + d + " flushes not logged: every slot was waiting"); }
                catch { }
            }
            // A nonzero count means more keys arrived than the caps admit.
            int rp = _refusedPoint + _point.TakeRefused(), rg = _refusedGame + _game.TakeRefused();
            int rj = _projAmmo.TakeRefused();
            _refusedPoint = 0; _refusedGame = 0;
            if (rp > 0 || rg > 0 || rj > 0) {
                try {
                    Plugin.Log.LogWarning(
                        "[HIT-EVIDENCE] keys refused at the caps: " + rp + " point tally actor(s), "
                        + rg + " game tally actor(s) (cap " + ACTOR_KEY_CAP + "), "
                        + rj + " projectile(s) (cap 8192)");
                } catch { }
            }
        }

        // Forwards each active sender's point counts and pairing to SeatEvidence.
        private static void PushToSeatEvidence(
            SeatEvidenceCore.CappedMap<int, HitEvidenceCore.PointTally> point) {
            foreach (var kv in point) {
                var pt = kv.Value;
                if (!pt.Any) continue;
                int paired, dAlone, fAlone;
                HitEvidenceCore.Pair(pt.DirectT, pt.ForceT,
                    HitEvidenceCore.PAIR_WINDOW_S, out paired, out dAlone, out fAlone);
                try {
                    SeatEvidence.AddPush(kv.Key, pt.Direct, pt.Force, paired, dAlone, fAlone,
                        pt.ForceInert, pt.Dot);
                } catch { /* match could be gone */ }
            }
        }

        // Leaving the room: close the game window, flush what is held, and reset the
        // room-scoped state here and in the sibling evidence classes.
        internal static void ResetForRoomExit(int point) {
            // The open point and game are held first, so Drain below logs them instead of losing
            // them in the reset.
            GameEnd(point);
            // Flush the outgoing room's held windows before the state is reset.
            try { Drain(); } catch { }
            // Game numbering restarts with each room.
            _games = 0;
            // Cleared so that a sender left over from an interrupted RPC is not attributed in the
            // next room.
            RpcSender = 0;
            try { SeatEvidence.RoomExit(); } catch { }
            try { CardDrawEvidence.RoomExit(); } catch { }
            try { CombatEvidence.RoomExit(); } catch { }
        }
    }

    /// <summary>
    /// Records the sender of every executed RPC in HitEvidence.RpcSender for the hooks below,
    /// and restores the previous value when the call finishes.
    /// </summary>
    [HarmonyPatch]
    internal static class HitEvidence_ExecuteRpcPatch {
        private static System.Reflection.MethodBase TargetMethod() {
            var m = HarmonyLib.AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc",
                new[] { typeof(ExitGames.Client.Photon.Hashtable), typeof(Photon.Realtime.Player) });
            if (m == null) throw new Exception(
                "PhotonNetwork.ExecuteRpc(Hashtable, Player) not found - hit evidence has no sender");
            return m;
        }

        // Saves the outer sender so a nested delivery restores it instead of reading 0
        // for the rest of the outer message.
        [HarmonyPrefix]
        private static void Prefix(ExitGames.Client.Photon.Hashtable __0, Photon.Realtime.Player __1,
                                  out long __state) {
            int saved = HitEvidence.RpcSender;
            int win = -1;
            try { win = SeatEvidence.EnterRpc(__0, __1); } catch { }
            // The saved sender goes in the low 32 bits as a uint, so a negative value cannot spill
            // into the high half. The handle goes in the high 32 bits. For example, win -1 becomes
            // 0xFFFFFFFF in the high half, and >> 32 in the finalizer, being an arithmetic shift
            // on long, gives back -1.
            __state = (uint)saved | ((long)win << 32);
            // Set after EnterRpc, so EnterRpc still sees the outer sender in
            // HitEvidence.RpcSender.
            try { HitEvidence.RpcSender = __1 != null ? __1.ActorNumber : 0; }
            catch { HitEvidence.RpcSender = 0; }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(long __state, Exception __exception) {
            // A finalizer runs even when the RPC throws, so the sender is always restored.
            HitEvidence.RpcSender = (int)(uint)(__state & 0xffffffffL);
            try { SeatEvidence.ExitRpc((int)(__state >> 32)); } catch { }
            // The original exception is passed on unchanged. Observation never swallows or
            // replaces a game error.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.RPCA_SendTakeDamage))]
    internal static class HitEvidence_DamagePatch {
        [HarmonyPrefix]
        private static void Prefix(HealthHandler __instance, Vector2 damage, out bool __state) {
            __state = false;
            // The gate is computed before the original runs, while the victim's state is still as
            // it was before the damage.
            try { __state = SeatEvidence.DamageGate(__instance, damage != Vector2.zero); }
            catch { }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(HealthHandler __instance, Vector2 damage,
                                          bool __state, Exception __exception) {
            // Recorded after the original runs, and even if it threw. RpcSender is still set,
            // because the outer ExecuteRpc finalizer has not run yet.
            try { HitEvidence.NoteDamage(__instance, damage); } catch { }
            try { SeatEvidence.DamageArrived(__instance, __state, __exception == null); }
            catch { }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.RPCA_SendTakeForce))]
    internal static class HitEvidence_ForcePatch {
        [HarmonyFinalizer]
        private static Exception Finalizer(HealthHandler __instance, Vector2 force, Exception __exception) {
            try { HitEvidence.NoteForce(__instance, force); } catch { }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
    internal static class HitEvidence_DotPatch {
        [HarmonyFinalizer]
        private static Exception Finalizer(HealthHandler __instance, Vector2 damage,
                                          Player damagingPlayer, bool healthRemoval,
                                          Exception __exception) {
            try { HitEvidence.NoteDot(__instance, damage, damagingPlayer, healthRemoval); } catch { }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Block), nameof(Block.RPCA_DoBlock))]
    internal static class HitEvidence_BlockPatch {
        // Reads the block's arguments before the original runs and hands the result to the finalizer.
        [HarmonyPrefix]
        private static void Prefix(Block __instance, bool __0 /*isRightSide*/,
                BlockTrigger.BlockTriggerType __2, bool __4,
                out int __state) {
            __state = -1;
            // -1 is the handle when BlockEnter throws; BlockExit receives it either way.
            try { __state = SeatEvidence.BlockEnter(__instance, __0, __2, __4); } catch { }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Block __instance, int __state, Exception __exception) {
            // Read after the original has run, so sinceBlock reflects this block.
            try { HitEvidence.NoteBlock(__instance); } catch { }
            try { SeatEvidence.BlockExit(__state); } catch { }
            return __exception;
        }
    }

    /// <summary>
    /// One patch per init RPC, so each spawn knows its kind: 0 with ammo, 1 without ammo,
    /// 2 from a separate gun.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileInit), nameof(ProjectileInit.RPCA_Init))]
    internal static class HitEvidence_SpawnAmmoPatch {
        [HarmonyFinalizer]
        private static Exception Finalizer(ProjectileInit __instance, Exception __exception) {
            try { HitEvidence.NoteSpawn(__instance, 0); } catch { }
            try { SeatEvidence.ShotArrived(__instance, 0); } catch { }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ProjectileInit), nameof(ProjectileInit.RPCA_Init_noAmmoUse))]
    internal static class HitEvidence_SpawnNoAmmoPatch {
        [HarmonyFinalizer]
        private static Exception Finalizer(ProjectileInit __instance, Exception __exception) {
            try { HitEvidence.NoteSpawn(__instance, 1); } catch { }
            try { SeatEvidence.ShotArrived(__instance, 1); } catch { }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ProjectileInit), nameof(ProjectileInit.RPCA_Init_SeparateGun))]
    internal static class HitEvidence_SpawnSeparatePatch {
        [HarmonyFinalizer]
        private static Exception Finalizer(ProjectileInit __instance, Exception __exception) {
            try { HitEvidence.NoteSpawn(__instance, 2); } catch { }
            try { SeatEvidence.ShotArrived(__instance, 2); } catch { }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
    internal static class HitEvidence_ImpactPatch {
        // The projectile identity is read before the original runs; it and the SeatEvidence
        // handle travel to the finalizer in one long.
        [HarmonyPrefix]
        private static void Prefix(ProjectileHit __instance, int __3 /*viewID*/,
                                  bool __5, out long __state) {
            int id = 0;
            int win = -1;
            try { id = HitEvidence.ProjectileId(__instance); } catch { }
            try { win = SeatEvidence.HitEnter(__instance, id, __3, __5); } catch { }
            // The identity is read here because the original may destroy or reset the projectile
            // before the finalizer runs.
            __state = (uint)id | ((long)win << 32);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(long __state, int viewID, bool wasBlocked,
                                          Exception __exception) {
            try { HitEvidence.NoteImpact((int)(uint)(__state & 0xffffffffL), viewID, wasBlocked); }
            catch { }
            try { SeatEvidence.HitExit((int)(__state >> 32)); } catch { }
            return __exception;
        }
    }

    /// <summary>
    /// A new game starting closes the previous game's window.
    /// </summary>
    [HarmonyPatch(typeof(GM_ArmsRace), nameof(GM_ArmsRace.StartGame))]
    internal static class HitEvidence_StartGamePatch {
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception) {
            // Runs after the original StartGame has finished. Whatever the new game has already
            // recorded by then is closed into the previous game's window.
            try { HitEvidence.GameEnd(PointEvidence.Point); } catch { }
            return __exception;
        }
    }

    // FFA game-end reset: when the FFA engine is active, DoStartGame closes the game window too.
    [HarmonyPatch(typeof(GM_ArmsRace), "DoStartGame")]
    internal static class HitEvidence_FfaDoStartGamePatch {
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception) {
            // Outside the FFA engine, StartGame alone closes the window. This patch leaves that
            // path alone.
            try { if (FfaMode.EngineActive()) HitEvidence.GameEnd(PointEvidence.Point); }
            catch { }
            return __exception;
        }
    }
}
