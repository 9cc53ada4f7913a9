using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CompetitiveRounds
{
    /// <summary>
    /// Glue between the game and the team-hold parts: seat-log room
    /// checks, the boot line that reports which hooks are attached,
    /// card names, per-frame ticks, and the per-room reset.
    /// </summary>
    internal static class TeamHoldGlue
    {
        internal const string SEATLOG = "[SEATLOG]";

        /// <summary>
        /// True only after BootLine found every listed hook; false when the check itself threw.
        /// </summary>
        internal static bool AllAttached { get; private set; }

        /// <summary>
        /// The battle state at the previous tick, used to catch the false-to-true edge that marks a
        /// point start.
        /// </summary>
        static bool _battleWas;

        // ---- seat-log reads ---------------------------------------

        /// <summary>
        /// The seat log records only in a real online room, and not
        /// while the FFA engine is active.
        /// </summary>
        internal static bool SeatLogRoom()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
                {
                    return false;
                }
                if (FfaMode.EngineActive())
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The current round and point tuple.
        /// </summary>
        internal static string CurrentTuple()
        {
            GM_ArmsRace arms = GM_ArmsRace.instance;
            return arms == null ? ""
                : SeatDeckLog.Tuple(arms.p1Rounds, arms.p2Rounds,
                    arms.p1Points, arms.p2Points);
        }

        /// <summary>
        /// The player slot of a Photon actor number, -1 when unknown.
        /// </summary>
        internal static int SlotOfActor(int actorNr)
        {
            try
            {
                PlayerManager pm = PlayerManager.instance;
                Player p = pm != null ? pm.GetPlayerWithActorID(actorNr) : null;
                return p != null ? p.PlayerID : -1;
            }
            catch
            {
                return -1;
            }
        }

        // ---- boot line --------------------------------------------

        /// <summary>
        /// Routes seat-log lines to the plugin log, then checks every
        /// hook in HOOKS by name for a patch of the expected class and
        /// logs attached/total, naming any hook that is missing.
        /// </summary>
        internal static void BootLine()
        {
            // Lines tagged with the seat-log prefix are raised to warnings so they stand out; all
            // others are info.
            SeatDeckLog.Ladder = (line) =>
            {
                if (line.StartsWith(SEATLOG, StringComparison.Ordinal))
                {
                    Plugin.Log.LogWarning(line);
                }
                else
                {
                    Plugin.Log.LogInfo(line);
                }
            };
            try
            {
                List<string[]> hooks = new List<string[]>(HOOKS);
                List<string> attached = new List<string>();
                List<string> missing = new List<string>();
                foreach (string[] h in hooks)
                {
                    bool have = false;
                    try
                    {
                        Type type = HookType(h[1]);
                        MethodInfo target = type != null
                            ? AccessTools.Method(type, h[2]) : null;
                        Patches info = target != null
                            ? Harmony.GetPatchInfo(target) : null;
                        if (info != null)
                        {
                            // A hook counts as attached when any prefix, postfix or finalizer on
                            // the target comes from a class with the expected name. Matching on
                            // the simple name ignores the namespace.
                            foreach (Patch p in info.Prefixes.Concat(info.Postfixes)
                                .Concat(info.Finalizers))
                            {
                                if (p.PatchMethod != null
                                    && p.PatchMethod.DeclaringType != null
                                    && p.PatchMethod.DeclaringType.Name == h[3])
                                {
                                    have = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                        have = false;
                    }
                    if (have)
                    {
                        attached.Add(h[0] + " " + h[1] + "." + h[2]);
                    }
                    else
                    {
                        missing.Add(h[0] + " " + h[1] + "." + h[2]);
                    }
                }
                AllAttached = missing.Count == 0;
                string line = "[HOLD] stage 2 patches attached "
                    + attached.Count.ToString(CultureInfo.InvariantCulture) + "/"
                    + hooks.Count.ToString(CultureInfo.InvariantCulture);
                if (missing.Count == 0)
                {
                    Plugin.Log.LogInfo(line);
                }
                else
                {
                    Plugin.Log.LogError(line + "; NOT attached: "
                        + string.Join(", ", missing.ToArray()));
                }
            }
            catch (Exception e)
            {
                // Never let the read break the boot.
                AllAttached = false;
                Plugin.Log.LogError("[HOLD] boot line failed: " + e.Message);
            }
        }

        /// <summary>
        /// Each row is stage tag, game type, method, and patch class name. DoStartGame appears
        /// twice, with one row per patch.
        /// </summary>
        static readonly string[][] HOOKS = new[]
        {
            new[] { "S0", "ApplyCardStats", "RPCA_Pick", "TeamHold_PickSeamPatch" },
            new[] { "S0", "ApplyCardStats", "OFFLINE_Pick", "TeamHold_OfflinePickPatch" },
            new[] { "S0", "HealthHandler", "RPCA_Die_Phoenix", "TeamHold_PhoenixClaimPatch" },
            new[] { "S0", "HealthHandler", "RPCA_Die", "DeathClassifierPatch" },
            new[] { "S0", "GM_ArmsRace", "DoStartGame", "TeamHold_GameStartPatch" },
            new[] { "S1", "GM_ArmsRace", "GameOverTransition", "TeamHold_GameOverPatch" },
            new[] { "S1", "NetworkConnectionHandler", "OnPlayerLeftRoom", "NCH_OnPlayerLeftRoom_Hold_Patch" },
            new[] { "S2", "GM_ArmsRace", "PointTransition", "TeamHold_PointTransitionPatch" },
            new[] { "S2", "GM_ArmsRace", "RoundTransition", "TeamHold_RoundTransitionPatch" },
            new[] { "S2", "GM_ArmsRace", "DoStartGame", "TeamHold_RematchFencePatch" },
            new[] { "S4", "CardChoice", "DoPick", "TeamHold_DoPickPatch" },
            new[] { "S3", "PlayerManager", "RegisterPlayer", "FfaReadmit_RegisterOrder_Patch" },
        };

        /// <summary>
        /// Unknown names return null, which reports the hook as missing instead of throwing.
        /// </summary>
        static Type HookType(string name)
        {
            switch (name)
            {
                case "ApplyCardStats":
                    return typeof(ApplyCardStats);
                case "HealthHandler":
                    return typeof(HealthHandler);
                case "GM_ArmsRace":
                    return typeof(GM_ArmsRace);
                case "NetworkConnectionHandler":
                    return typeof(NetworkConnectionHandler);
                case "CardChoice":
                    return typeof(CardChoice);
                case "PlayerManager":
                    return typeof(PlayerManager);
                default:
                    return null;
            }
        }

        // ---- pick intents -----------------------------------------

        /// <summary>
        /// The card's canonical name (never the asset path), taken
        /// from its source card when it has one.
        /// </summary>
        internal static string CardName(CardInfo card)
        {
            if (card == null)
            {
                return null;
            }
            // A copied card is named from its source, so copies and originals log under one name.
            CardInfo src = card.sourceCard != null ? card.sourceCard : card;
            string n = src.gameObject != null
                ? src.gameObject.name : src.cardName;
            if (string.IsNullOrEmpty(n))
            {
                return null;
            }
            // Example: "Big Bullet(Clone)" becomes "Big Bullet" before the canonical lookup.
            n = n.Replace("(Clone)", "").Trim();
            return CardRarityLookup.GetCanonicalName(n);
        }

        /// <summary>
        /// Whether a death may be recorded: always outside a seat-log
        /// room or without a player, else only when the die claim for
        /// the current tuple is won.
        /// </summary>
        internal static bool ClaimDieAllowsRecord(HealthHandler hh)
        {
            try
            {
                if (!SeatLogRoom())
                {
                    return true;
                }
                Player p = hh != null && hh.data != null ? hh.data.player : null;
                if (p == null)
                {
                    return true;
                }
                return SeatDeckLog.ClaimDie(p.PlayerID, CurrentTuple())
                    == SeatDeckLog.Claim.Won;
            }
            catch
            {
                // On an exception, recording is allowed rather than dropping the death.
                return true;
            }
        }

        /// <summary>
        /// A Phoenix revival advances the seat by exactly one life.
        /// </summary>
        internal static void OnPhoenixRevived(int playerId)
        {
            try
            {
                if (SeatLogRoom())
                {
                    SeatDeckLog.AdvanceLife(playerId);
                }
            }
            catch
            {
            }
        }

        // ---- per-frame ticks (stock update loop) ------------------

        /// <summary>
        /// Once per frame: detect the start of a battle, then tick the
        /// hold, loop, return and pick parts, each guarded on its own.
        /// </summary>
        internal static void Tick()
        {
            bool battle = false;
            try
            {
                battle = GameManager.instance != null
                    && GameManager.instance.battleOngoing;
            }
            catch
            {
            }
            // Only the rising edge counts, so OnPointStart runs once per battle start.
            if (battle && !_battleWas)
            {
                OnPointStart();
            }
            _battleWas = battle;
            try
            {
                TeamHold.Tick();
            }
            catch
            {
            }
            try
            {
                TeamHoldLoop.Tick();
            }
            catch
            {
            }
            try
            {
                TeamHoldReturn.Tick();
            }
            catch
            {
            }
            try
            {
                TeamHoldPick.Tick();
            }
            catch
            {
            }
        }

        /// <summary>
        /// At each point start: note the boundary, then check every
        /// player's current deck against the seat log.
        /// </summary>
        static void OnPointStart()
        {
            try
            {
                if (!SeatLogRoom())
                {
                    return;
                }
                try
                {
                    TeamHold.NoteBoundary();
                }
                catch
                {
                }
                PlayerManager pm = PlayerManager.instance;
                if (pm == null || pm.players == null)
                {
                    return;
                }
                foreach (Player p in pm.players)
                {
                    if (p == null || p.data == null || p.data.currentCards == null)
                    {
                        continue;
                    }
                    List<string> names = new List<string>();
                    foreach (CardInfo c in p.data.currentCards)
                    {
                        // A card with no name stays in the list as "" so the deck length and
                        // positions still line up.
                        names.Add(CardName(c) ?? "");
                    }
                    SeatDeckLog.DriftCheck(p.PlayerID, names);
                }
            }
            catch
            {
            }
        }

        // ---- room left --------------------------------------------

        /// <summary>
        /// Leaving the room resets every part's per-room state.
        /// </summary>
        internal static void OnRoomLeft()
        {
            try
            {
                SeatDeckLog.OnRoomLeft();
            }
            catch
            {
            }
            try
            {
                TeamHold.OnRoomLeft();
            }
            catch
            {
            }
            try
            {
                TeamHoldLoop.Reset();
            }
            catch
            {
            }
            try
            {
                TeamHoldReturn.OnRoomLeft();
            }
            catch
            {
            }
            try
            {
                TeamHoldPick.OnRoomLeft();
            }
            catch
            {
            }
            // Reset last, so a battle already running in the next room is seen as a fresh start.
            _battleWas = false;
        }
    }

    // ==== stage-2 mechanism patches ====

    /// <summary>
    /// The card-pick seam: before RPCA_Pick the picked card's name,
    /// the view id and the recipient slots are marked as an intent;
    /// the postfix commits it and the finalizer always clears it,
    /// returning the original exception unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ApplyCardStats), "RPCA_Pick")]
    internal static class TeamHold_PickSeamPatch
    {
        /// <summary>
        /// Priority 800 places this prefix ahead of default-priority prefixes, so the intent is
        /// marked before other patches act.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        static void Prefix(ApplyCardStats __instance, int[] __0)
        {
            try
            {
                if (!TeamHoldGlue.SeatLogRoom())
                {
                    return;
                }
                string name = TeamHoldGlue.CardName(__instance != null
                    ? __instance.GetComponent<CardInfo>() : null);
                PhotonView pv = __instance != null
                    ? __instance.GetComponent<PhotonView>() : null;
                // Map the recipient actor numbers to player slots.
                int[] slots = new int[__0 != null ? __0.Length : 0];
                for (int i = 0; i < slots.Length; i++)
                {
                    slots[i] = TeamHoldGlue.SlotOfActor(__0[i]);
                }
                // View id 0 stands for no PhotonView.
                SeatDeckLog.PickIntent(pv != null ? pv.ViewID : 0, name, slots);
            }
            catch
            {
            }
        }

        [HarmonyPostfix]
        static void Postfix(bool __runOriginal)
        {
            try
            {
                // __runOriginal is false when another prefix skipped the stock pick. The commit
                // receives that flag so it can decide what to record.
                SeatDeckLog.PickCommit(__runOriginal);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the mark after any outcome and returns the original
        /// exception unchanged.
        /// </summary>
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            try
            {
                SeatDeckLog.PickEnd();
            }
            catch
            {
            }
            // Returning the exception unchanged keeps this finalizer from swallowing or replacing
            // a failure in the stock pick.
            return __exception;
        }
    }

    /// <summary>
    /// The offline card pick: OFFLINE_Pick runs without RPCA_Pick, so
    /// after it ran, each recipient's pick is observed directly.
    /// </summary>
    [HarmonyPatch(typeof(ApplyCardStats), "OFFLINE_Pick")]
    internal static class TeamHold_OfflinePickPatch
    {
        [HarmonyPostfix]
        static void Postfix(Player[] __0, bool __runOriginal)
        {
            try
            {
                // Nothing is observed when the stock pick was skipped.
                if (!__runOriginal || __0 == null || !TeamHoldGlue.SeatLogRoom())
                {
                    return;
                }
                for (int i = 0; i < __0.Length; i++)
                {
                    Player p = __0[i];
                    if (p == null)
                    {
                        continue;
                    }
                    SeatDeckLog.ObserveOfflinePick(p.PlayerID, null);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A Phoenix death of a playing, not yet dead character claims
    /// the Phoenix revival for the current tuple. Runs before the
    /// stock method.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class TeamHold_PhoenixClaimPatch
    {
        [HarmonyPrefix]
        static void Prefix(HealthHandler __instance)
        {
            try
            {
                if (!TeamHoldGlue.SeatLogRoom())
                {
                    return;
                }
                CharacterData d = __instance != null ? __instance.data : null;
                if (d == null || d.player == null || !d.isPlaying || d.dead)
                {
                    return; // not playing, or already dead
                }
                SeatDeckLog.ClaimPhoenix(d.player.PlayerID, TeamHoldGlue.CurrentTuple());
            }
            catch
            {
            }
        }

        // The stock method revives the fighter: its seat moves on one life.
        [HarmonyPostfix]
        static void Postfix(HealthHandler __instance)
        {
            CharacterData d = __instance != null ? __instance.data : null;
            if (d != null && d.player != null && !d.dead) TeamHoldGlue.OnPhoenixRevived(d.player.PlayerID);
        }
    }

    /// <summary>
    /// The game start, at every peer's DoStartGame: the seat log's
    /// game start in a seat-log room, then the writer's game start.
    /// </summary>
    [HarmonyPatch(typeof(GM_ArmsRace), "DoStartGame")]
    internal static class TeamHold_GameStartPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                if (TeamHoldGlue.SeatLogRoom())
                {
                    SeatDeckLog.OnGameStart();
                }
            }
            catch
            {
            }
            try
            {
                TeamHoldWriter.OnGameStart();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The start of game over hands off to the writer.
    /// </summary>
    [HarmonyPatch(typeof(GM_ArmsRace), "GameOverTransition")]
    internal static class TeamHold_GameOverPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                TeamHoldWriter.OnGameOver();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A player leaving the room: the stock handler is skipped while
    /// the leaver is held or another hold is owed.
    /// </summary>
    [HarmonyPatch(typeof(NetworkConnectionHandler), "OnPlayerLeftRoom")]
    internal static class NCH_OnPlayerLeftRoom_Hold_Patch
    {
        /// <summary>
        /// Priority 200 runs this prefix after higher-priority prefixes. A skip decided earlier is
        /// passed on as-is.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        static bool Prefix(Photon.Realtime.Player otherPlayer, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }
            try
            {
                // Returning false skips the stock leave handler. It runs only when the leaver is
                // not classified as held, holds no other seat and was a fighter: a closed
                // stranger's or a spectator's leave does not end the match.
                return !TeamHold.Classify(otherPlayer) && !TeamHold.HoldsAnother(otherPlayer) && !RoomActors.IsNoFighter(otherPlayer);
            }
            catch
            {
                // On an error the stock handler runs, so a leave is never silently dropped.
                return true;
            }
        }
    }
}
