/*
 * Keeps the player's face preset in step with the room. The LoadFaces, SelectFace and CreatePlayer
 * hooks, the settings setters and a tick running every 15th frame each call Evaluate with a tag
 * naming the edge. Evaluate copies game state into input records: the game manager, the network
 * room, other fighters' property keys, the face table, the item loader and the config. AvatarRules
 * turns those records into a decision; Evaluate then writes the home slot, applies a preset and
 * checks what landed. The SelectFace hook reads ownedApplyDepth and deferredSelectEdges, so a
 * select fired by an apply is counted instead of evaluated. The tick also paints rings and a
 * legend on the portrait grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace CompetitiveRounds
{
    /// <summary>
    /// Game state is read through small Read helpers into plain records, so the decisions in
    /// AvatarRules work on ids, flags and counts, not on the live menu objects.
    /// </summary>
    internal static class AvatarDefaults
    {
        /// <summary>
        /// One sprite per marking: gold for the modded default, blue for the vanilla default, a
        /// gold-and-blue one for a slot that is both, and red for a vanilla default that fails the
        /// usability rule. EnsureRings builds them.
        /// </summary>
        private static Sprite ringGold, ringBlue, ringBoth, ringRed;
        /// <summary>
        /// Set once EnsureRings has run. It is not enough alone: EnsureRings also tests each
        /// sprite, because Unity's bool check on a destroyed object is false.
        /// </summary>
        private static bool ringsBuilt;

        // Count of this mod's own SelectFace calls still unwinding, so the
        // select hook does not re-enter Evaluate from an evaluation's own
        // face change.
        private static int ownedApplyDepth;

        // Select edges the guard above turned away while an apply was open.
        private static int deferredSelectEdges;
        /// <summary>
        /// Name of the ring child under each portrait. PaintRings looks this name up first, so a
        /// portrait reuses its ring instead of getting a second one.
        /// </summary>
        private const string RingName = "CR_AvatarRing";
        /// <summary>
        /// Name of the legend text object under the grid's parent. PaintLegend looks it up the same
        /// way and creates the legend only when the lookup finds nothing.
        /// </summary>
        private const string LegendName = "CR_AvatarLegend";

        // Caps the lines a repeatedly failing restoration writes; one further
        // line says what lifts the cap.
        private const string E13Budget = "avatar-e13-lines";
        /// <summary>
        /// Reserved with a budget of 1 when the E13 budget runs out, so the line explaining the cap
        /// is written once until RenewE13Budget resets both keys.
        /// </summary>
        private const string E13Cut = "avatar-e13-cut";
        /// <summary>
        /// Number of lines tagged "E13-" that may be written before further ones are held back.
        /// </summary>
        private const int E13Lines = 6;
        // The portrait grid is cached; while it is absent it is rescanned at
        // most every 2s in a room. The first scans log what they cost.
        private static List<CharacterCreatorPortrait> tickGrid;
        /// <summary>
        /// Stopwatch timestamp before which a rescan inside a room is skipped. Only a scan that
        /// finds no portraits sets it.
        /// </summary>
        private static long tickGridRescanAt;
        /// <summary>
        /// Converted to Stopwatch ticks through Stopwatch.Frequency: at a frequency of 10,000,000
        /// ticks a second this is 20,000,000 ticks.
        /// </summary>
        private const double TickGridRescanSeconds = 2.0;
        /// <summary>
        /// Counts the scan-cost log lines. TickPortraits stops writing them after the third.
        /// </summary>
        private static int scanCostLines;

        /// <summary>
        /// Reads whether a match is running. With a GameManager, its playing and battle flags are
        /// copied. Without one, the local body is looked up instead. Any exception marks the record
        /// Unreadable and does not propagate, so Evaluate still gets a record to pass to the
        /// census.
        /// </summary>
        private static AvatarLivenessIn ReadLiveness()
        {
            var v = new AvatarLivenessIn();
            try
            {
                GameManager gm = GameManager.instance;
                v.ManagerExists = gm != null;
                if (gm != null)
                {
                    v.IsPlaying = gm.isPlaying;
                    v.BattleOngoing = gm.battleOngoing;
                }
                else
                {
                    v.LocalBodyExists = LocalBody() != null;
                }
            }
            catch { v.Unreadable = true; }
            return v;
        }

        /// <summary>
        /// Reads the network side of the decision. The room flags come first; if reading them
        /// throws, the record returns marked Unreadable with both flags false. Only an online room,
        /// meaning in a room and not in offline mode, goes on to the spectator flag, the mod-issued
        /// check and the other fighters' property keys.
        /// </summary>
        private static AvatarFacingIn ReadFacing()
        {
            // FaceKey is set before any read, so every record this returns carries it, including
            // the early returns.
            var v = new AvatarFacingIn { FaceKey = "cr_face" };
            bool connected;
            bool offline;
            try
            {
                connected = PhotonNetwork.InRoom;
                offline = PhotonNetwork.OfflineMode;
                v.InRoom = connected;
                v.OfflineMode = offline;
            }
            catch
            {
                v.InRoom = false;
                v.OfflineMode = false;
                v.Unreadable = true;
                return v;
            }
            // Offline mode or no room: the record returns with only the two connection flags
            // filled in.
            if (!(connected && !offline)) return v;
            try
            {
                v.LocalIsSpectator = RoomActors.LocalIsSpectator;
                Room room = PhotonNetwork.CurrentRoom;
                v.RoomExists = room != null;
                if (room == null) return v;
                v.ModIssuedRoom = CompetitiveRoomDetect.IsModIssuedRoom(
                    room.Name, room.CustomProperties);
                // One entry per non-local active fighter, in ActiveFighters order. A fighter with
                // no property table adds a null entry instead of being skipped, so it still counts
                // in OtherFighterCount.
                var keys = new List<IList<string>>();
                foreach (Photon.Realtime.Player p in RoomActors.ActiveFighters())
                {
                    if (p == null || p.IsLocal) continue;
                    ExitGames.Client.Photon.Hashtable h = p.CustomProperties;
                    if (h == null) { keys.Add(null); continue; }
                    var ks = new List<string>();
                    // The "as string" cast turns a key that is not a string into a null entry, so
                    // the entry count matches the table's key count.
                    foreach (object o in h.Keys) ks.Add(o as string);
                    keys.Add(ks);
                }
                v.OtherFighterKeys = keys;
            }
            catch { v.Unreadable = true; }
            return v;
        }

        /// <summary>
        /// Copies the face table into id records, index for index. A null face leaves its slot at
        /// the default value. A missing handler or table gives null, not an empty array. The method
        /// has no catch of its own, so an exception reaches the caller.
        /// </summary>
        private static AvatarFaceIds[] ReadFaces(CharacterCreatorHandler cch)
        {
            PlayerFace[] faces = cch == null ? null : cch.playerFaces;
            if (faces == null) return null;
            var o = new AvatarFaceIds[faces.Length];
            for (int i = 0; i < faces.Length; i++)
            {
                PlayerFace f = faces[i];
                if (f != null)
                    o[i] = AvatarFaceIds.Of(f.eyeID, f.mouthID, f.detailID, f.detail2ID);
            }
            return o;
        }

        /// <summary>
        /// Keeps only whether each loader entry exists, one bool per index. A null array stays
        /// null.
        /// </summary>
        private static bool[] NonNull(CharacterItem[] arr)
        {
            if (arr == null) return null;
            var o = new bool[arr.Length];
            for (int i = 0; i < arr.Length; i++) o[i] = arr[i] != null;
            return o;
        }

        /// <summary>
        /// Null when the loader instance is missing or reading it throws. The rules then get no
        /// loader view.
        /// </summary>
        private static AvatarLoaderView ReadLoader()
        {
            try
            {
                var l = CharacterCreatorItemLoader.instance;
                if (l == null) return null;
                return new AvatarLoaderView
                {
                    Eyes = NonNull(l.eyes), Mouths = NonNull(l.mouths),
                    Accessories = NonNull(l.accessories),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing config entry reads as auto-switch off and as the not-set value for either
        /// preset.
        /// </summary>
        internal static AvatarSetting ReadSetting()
        {
            return new AvatarSetting
            {
                Auto = Plugin.AvatarAutoSwitch != null && Plugin.AvatarAutoSwitch.Value,
                Modded = Plugin.AvatarModdedPreset != null ? Plugin.AvatarModdedPreset.Value : AvatarRules.DefaultNotSet,
                Vanilla = Plugin.AvatarVanillaPreset != null ? Plugin.AvatarVanillaPreset.Value : AvatarRules.DefaultNotSet,
            };
        }

        // -1 is the stored not-set, also when the setting is missing.
        private static int ReadHome()
        {
            return Plugin.AvatarHomeSlot == null ? AvatarRules.DefaultNotSet : Plugin.AvatarHomeSlot.Value;
        }

        /// <summary>
        /// The live slot is the first entry of selectedFaceID. It is -1 when the handler or the
        /// array is missing or the array is empty.
        /// </summary>
        private static int ReadLive(CharacterCreatorHandler cch)
        {
            int[] sel = cch == null ? null : cch.selectedFaceID;
            return sel == null || sel.Length == 0 ? -1 : sel[0];
        }

        // Names the read the evaluation stopped on when the result says the
        // menu had nothing to read.
        private static string MissingCharacterData(CharacterCreatorHandler cch)
        {
            // The checks go from the outermost read inward, so the first missing piece is the one
            // named.
            if (cch == null) return "no character controller";
            if (cch.selectedFaceID == null || cch.selectedFaceID.Length == 0) return "no selected face";
            if (cch.playerFaces == null) return "no face table";
            return "character data unreadable";
        }

        /// <summary>
        /// Returns the first player whose PhotonView belongs to this client. Entries without a game
        /// object or data are skipped. Null when the manager or its player list is missing.
        /// </summary>
        private static Player LocalBody()
        {
            List<Player> players = PlayerManager.instance?.players;
            if (players == null) return null;
            foreach (Player p in players)
            {
                if (p == null || p.gameObject == null || p.data == null) continue;
                if (p.data.view != null && p.data.view.IsMine) return p;
            }
            return null;
        }

        // Other fighters in the properties list, measured before the
        // evaluation.
        private static int OtherFighterCount(AvatarFacingIn f)
        {
            return f.OtherFighterKeys == null ? 0 : f.OtherFighterKeys.Count;
        }

        /// <summary>
        /// One pass of the avatar decision for the edge that tag names. Every exception is caught
        /// and written as a warning that carries the tag, so the Harmony hook that called it is not
        /// broken.
        /// </summary>
        internal static void Evaluate(string tag)
        {
            try
            {
                var rules = new AvatarRules();
                AvatarLivenessIn liveness = ReadLiveness();
                AvatarFacingIn facing = ReadFacing();
                // Census and Gate see only the liveness and facing reads. When Gate returns true,
                // the pass ends before the character menu is read.
                if (rules.Gate(rules.Census(liveness, facing))) return;

                CharacterCreatorHandler cch = CharacterCreatorHandler.instance;
                var data = new AvatarEvalIn
                {
                    Liveness = liveness,
                    Facing = facing,
                    Setting = ReadSetting(),
                    Faces = ReadFaces(cch),
                    Loader = ReadLoader(),
                    Live = ReadLive(cch),
                    Home = ReadHome(),
                };
                AvatarDecision d = rules.Evaluate(data);
                if (d.Gated) return;
                // For a tag that logs its classification, the E13 budget is reset first, so E13
                // lines after this edge start again with a full budget.
                if (rules.LogsClassification(tag)) RenewE13Budget();
                // A classified edge logs even when nothing ends up applied.
                string classification = null;
                // A line is built only when there is a slot to apply or the tag logs its
                // classification. The missing-data note names the failing read only when the
                // decision says NothingToRead.
                if (d.Apply >= 0 || rules.LogsClassification(tag))
                    classification = rules.ClassificationLine(
                            tag, d, OtherFighterCount(facing), facing.ModIssuedRoom,
                            data.Live, data.Home)
                        + rules.MissingDataNote(d,
                            d.NothingToRead ? MissingCharacterData(cch) : null, data.Home);
                // False when no line was built or when Line held it back under the E13 cap. The
                // success path below then writes it after the commit.
                bool writtenThisEdge = classification != null && Line(tag, classification);
                // An edge that found the menu empty has nothing more to do.
                if (d.NothingToRead) return;
                // The refusal is announced before any home write or apply takes place.
                if (d.Unusable != AvatarUnusable.None)
                    Announce(UnusableMessage(d.Unusable));
                // The home write happens even when the apply below is refused,
                // and is written again once the apply's outcome is known.
                int home = rules.HomeBeforeApply(data.Home, d);
                // Written only when the rules changed the home, so an unchanged home causes no
                // config write.
                if (home != data.Home) WriteHome(home);
                // With nothing to apply, the landed slot is the live slot read before the
                // decision.
                int landed = d.Apply >= 0 ? Apply(d.Apply, tag) : data.Live;
                // HomeAfterApply is given the slot that actually landed, so the stored home can
                // follow a refused or failed apply as well as a committed one.
                int recorded = rules.HomeAfterApply(home, d, landed);
                if (recorded != home) WriteHome(recorded);
                if (d.Apply < 0) return;
                // A slot that did not land has already been reported by Apply as not committed. No
                // success line, budget reset or switch notice follows it.
                if (landed != d.Apply) return;
                // Reaching this point needs an Apply of at least 0, so the classification line was
                // built above. A line that the cap held back is written here once the apply has
                // committed.
                if (!writtenThisEdge) Plugin.Log.LogInfo(classification);
                RenewE13Budget();
                if (d.Switched != AvatarSwitched.None) Announce(SwitchedMessage(d.Switched));
            }
            catch (Exception e)
            {
                Warn($"[AVATAR] {tag} evaluation failed: {e.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the config entry is missing.
        /// </summary>
        private static void WriteHome(int v)
        {
            if (Plugin.AvatarHomeSlot != null) Plugin.AvatarHomeSlot.Value = v;
        }

        // True when the line reached BepInEx, so a caller that summarises its
        // edge does not say once more what was just logged.
        private static bool Line(string tag, string text)
        {
            // Only tags starting with "E13-" are capped; every other tag writes its line and
            // returns true. When the E13 budget cannot be reserved, the explaining line is written
            // if its own one-line budget allows it, and the text itself is dropped.
            if (tag != null && tag.StartsWith("E13-", System.StringComparison.Ordinal)
                && !VanillaFixSupport.TryReserveDiag(E13Budget, E13Lines))
            {
                if (VanillaFixSupport.TryReserveDiag(E13Cut, 1))
                    Plugin.Log.LogInfo($"[AVATAR] {tag}: the restoration keeps failing; its next lines are held back until an apply commits or a room edge (E2, E3, E6, E7, E11) runs");
                return false;
            }
            Plugin.Log.LogInfo(text);
            return true;
        }

        // A committed restoration lifts the cap, so the next failure logs again.
        private static void RenewE13Budget()
        {
            // Both keys are reset together, so the explaining line can appear again once the
            // budget runs out a second time.
            VanillaFixSupport.ResetDiag(E13Budget);
            VanillaFixSupport.ResetDiag(E13Cut);
        }

        internal static void Warn(string msg)
        {
            // Catches everything, including a missing logger, so a warning written inside a catch
            // block cannot throw again.
            try { Plugin.Log?.LogWarning(msg); } catch { }
        }

        private static string SwitchedMessage(AvatarSwitched s)
        {
            return s == AvatarSwitched.ToVanilla
                ? I18n.Tr("Switched to your vanilla avatar for this room.")
                : I18n.Tr("Switched back to your modded avatar.");
        }

        // Each sentence ends at its own period, so an appended instruction
        // stands alone in the overlaid text.
        private static string UnusableMessage(AvatarUnusable u)
        {
            // Every value other than NotClean gets the never-customised reason.
            string reason = u == AvatarUnusable.NotClean
                ? I18n.Tr("Your vanilla avatar preset has items an unmodded player cannot see, so your avatar was not switched.")
                : I18n.Tr("That preset has never been customised, so your avatar was not switched.");
            return reason + "\n" + RecoveryInstruction();
        }

        internal static string RecoveryInstruction()
        {
            return I18n.Tr("To make a preset an unmodded opponent can see: open the character menu, choose an empty preset, and build the face from base-game eyes, mouths and details only.");
        }

        // A message already on screen is passed to the dedup gate as shown.
        private static void Announce(string msg)
        {
            // A message already on screen is passed as the current text with a weight of 1; one
            // not showing is passed as empty text with 0. ShowNotification runs only when
            // ShouldRaise agrees.
            bool showing = CompetitiveUI.IsShowing(msg);
            if (!new AvatarRules().ShouldRaise(msg, showing ? msg : "", showing ? 1f : 0f))
                return;
            CompetitiveUI.ShowNotification(msg, new Color(0.5f, 0.83f, 1f), 5f);
        }

        // The largest group of live, scene-bound, unassigned portraits that
        // share a parent.
        internal static List<CharacterCreatorPortrait> MenuPortraits()
        {
            var none = new List<CharacterCreatorPortrait>();
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets that belong to no
                // scene. The scene check drops the assets, and a playerId of -1 keeps only
                // portraits not assigned to a player. For example, 8 portraits under one parent
                // and 2 under another give the group of 8. Any exception gives an empty list.
                var all = Resources.FindObjectsOfTypeAll<CharacterCreatorPortrait>();
                if (all == null || all.Length == 0) return none;
                var best = all
                    .Where(x => x != null && x.gameObject != null
                        && x.gameObject.scene.IsValid()
                        && x.transform.parent != null && x.playerId == -1)
                    .GroupBy(x => x.transform.parent)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault();
                return best != null ? best.ToList() : none;
            }
            catch { return none; }
        }

        /// <summary>
        /// Read by the SelectFace postfix to decide whether to count a select or evaluate it.
        /// </summary>
        internal static int OwnedApplyDepth => ownedApplyDepth;

        internal static void SelectEdgeDeferred() => deferredSelectEdges++;

        // Selects the slot through its portrait when exactly one matches,
        // otherwise through the handler, then reads back what landed.
        private static int Apply(int slot, string tag)
        {
            CharacterCreatorHandler cch = CharacterCreatorHandler.instance;
            // The face object taken from the table here is compared by reference with the
            // portrait's myFace below.
            PlayerFace target = cch.playerFaces[slot];
            if (target == null)
            {
                // A null face at that slot ends the apply before any select. The live slot is
                // reported as what landed.
                int live = ReadLive(cch);
                Line(tag, new AvatarRules().NotCommittedLine(tag, slot, live, ReadHome(),
                    "no face at that slot in the face table"));
                return live;
            }
            CharacterCreatorPortrait port = null;
            int n = 0;
            foreach (CharacterCreatorPortrait p in MenuPortraits())
            {
                // A portrait's position among its siblings is taken as its slot. port keeps the
                // last match and n counts the matches.
                if (p.transform.GetSiblingIndex() == slot) { port = p; n++; }
            }
            string notice = null;
            // The counter is saved and zeroed, so only selects fired during this apply are
            // counted. The saved count is put back after the select.
            int deferrals = deferredSelectEdges;
            deferredSelectEdges = 0;
            // Raised for the length of the select, so the SelectFace postfix counts the edge
            // instead of evaluating again. The finally block lowers it even when the select
            // throws.
            ownedApplyDepth++;
            try
            {
                if (new AvatarRules().SelectsThroughPortrait(
                        n, n == 1 && ReferenceEquals(port.myFace, target)))
                {
                    // The portrait is clicked only when the rules accept a single matching
                    // portrait that holds the same face object. Any other case selects through the
                    // handler with face id 0.
                    port.ClickButton();
                }
                else
                {
                    cch.SelectFace(0, target, slot);
                }
            }
            catch (Exception caught)
            {
                // A throw is kept as a note instead of failing the apply, because the slot may
                // still have landed. The read-back below decides.
                notice = "the select threw " + caught.GetType().Name + ": " + caught.Message;
            }
            finally { ownedApplyDepth--; }
            // Verify before reporting success, carrying the reason when the
            // slot did not land.
            int deferredHere = deferredSelectEdges;
            deferredSelectEdges = deferrals;
            // The handler instance is read again after the select instead of reusing cch.
            int readBack = ReadLive(CharacterCreatorHandler.instance);
            if (readBack != slot)
            {
                string reason = notice;
                // When selects were put off during this apply, the reason says so, for example
                // "the select threw X: msg; its E9 deferred to this read-back".
                if (deferredHere > 0)
                    reason = (reason != null ? reason + "; " : "")
                        + "its E9 deferred to this read-back";
                Line(tag, new AvatarRules().NotCommittedLine(
                    tag, slot, readBack, ReadHome(), reason));
                return readBack;
            }
            // A throw followed by a matching read-back is only a warning: the slot counts as
            // committed.
            if (notice != null)
                Warn($"[AVATAR] {tag} slot {slot} committed; after it, {notice}");
            // Each step after a commit has its own catch, so a failed publish still lets the body
            // be re-sent and re-equipped.
            try { FacePublisher.PublishLocal(); }
            catch (Exception e)
            {
                Warn($"[AVATAR] {tag} slot {slot} committed; the carrier publish failed: {e.Message}");
            }
            try
            {
                Player body = LocalBody();
                // A body already in play is re-sent and re-equipped with the
                // new face.
                if (body != null)
                {
                    FaceResync.TrySendLocalFace("AVATAR");
                    CharacterCreatorItemEquipper eq = body.GetComponentInChildren<CharacterCreatorItemEquipper>();
                    if (eq != null) eq.EquipFace(target);
                }
            }
            catch (Exception e)
            {
                Warn($"[AVATAR] {tag} slot {slot} committed; re-sending or equipping the face failed: {e.Message}");
            }
            return readBack;
        }

        // The home preset when one is stored and in range, otherwise the
        // selected portrait's face.
        internal static PlayerFace FaceForFollow()
        {
            CharacterCreatorHandler cch = CharacterCreatorHandler.instance;
            if (cch == null || cch.playerFaces == null || cch.selectedPlayerFaces == null
                || cch.selectedPlayerFaces.Length == 0) return null;
            int home = ReadHome();
            // A home of -1, or one past the end of the table, falls back to the first selected
            // face.
            if (home >= 0 && home < cch.playerFaces.Length) return cch.playerFaces[home];
            return cch.selectedPlayerFaces[0];
        }

        internal static string PresetLabel(int v)
        {
            // Slots count from zero and labels from one: slot 2 reads "Preset 3". Any negative
            // value reads "Not set".
            return v < 0 ? I18n.Tr("Not set") : I18n.TrF("Preset {0}", v + 1);
        }

        // Judged by the same rule the switches enforce, so a menu row can
        // never enable a switch that would then refuse.
        internal static bool VanillaUsable(int slot)
        {
            CharacterCreatorHandler cch = CharacterCreatorHandler.instance;
            if (cch == null) return false;
            // False when there is no handler, before any rule is consulted. Otherwise the same
            // Usable check that PaintRings uses for the red ring decides.
            return new AvatarRules().Usable(slot, AvatarFacing.Vanilla, ReadFaces(cch), ReadLoader());
        }

        // Sentinel first, then one entry per preset slot. Ids travel as
        // decimal text.
        internal static string[] ModdedOptionIds()
        {
            int n = PortraitRender.PresetSlotCount();
            var ids = new string[n + 1];
            // With 3 slots and the not-set value -1, the array becomes "-1", "0", "1", "2". The
            // shift by one puts the sentinel at index 0.
            for (int i = AvatarRules.DefaultNotSet; i < n; i++)
                ids[i + 1] = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return ids;
        }

        internal static string[] ModdedOptionNames()
        {
            string[] ids = ModdedOptionIds();
            string[] names = new string[ids.Length];
            // ParseSlot turns each id back into a slot, so the sentinel gets the "Not set" label.
            for (int i = 0; i < ids.Length; i++) names[i] = PresetLabel(ParseSlot(ids[i]));
            return names;
        }

        // Sentinel first, then every preset slot; "none" is added last only
        // when no preset is usable as the vanilla default.
        internal static string[] VanillaOptionIds()
        {
            int n = PortraitRender.PresetSlotCount();
            var ids = new List<string> { "-1" };
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                ids.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Every slot stays in the list even when it is not usable. VanillaOptionNames
                // marks those slots.
                if (VanillaUsable(i)) any = true;
            }
            // "none" is not a number, so ParseSlot turns it into the not-set value if it is ever
            // chosen.
            if (!any) ids.Add("none");
            return ids.ToArray();
        }

        internal static string[] VanillaOptionNames()
        {
            string[] ids = VanillaOptionIds();
            string[] names = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] == "none")
                {
                    names[i] = I18n.Tr("No preset is free of modded items yet.");
                    continue;
                }
                int s = ParseSlot(ids[i]);
                // The sentinel and usable slots get plain labels; others are marked. For example,
                // an unusable slot 1 reads "Preset 2 — has items an unmodded player cannot see".
                names[i] = s < 0 || VanillaUsable(s)
                    ? PresetLabel(s)
                    : I18n.TrF("Preset {0} — has items an unmodded player cannot see", s + 1);
            }
            return names;
        }

        // Anything that is not a decimal slot id is the sentinel.
        internal static int ParseSlot(string id)
        {
            // The parse uses the invariant culture, so ids written with ToString(InvariantCulture)
            // read back as the same numbers.
            return int.TryParse(id, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int v)
                ? v
                : AvatarRules.DefaultNotSet;
        }

        /// <summary>
        /// Each setter stores its value and then runs an evaluation tagged "E8-…", so the change
        /// takes effect without waiting for another edge.
        /// </summary>
        internal static void SetAuto(bool on)
        {
            if (Plugin.AvatarAutoSwitch == null) return;
            Plugin.AvatarAutoSwitch.Value = on;
            Evaluate("E8-auto");
        }

        internal static void SetModded(int slot)
        {
            if (Plugin.AvatarModdedPreset == null) return;
            // Any negative slot is stored as the not-set value.
            Plugin.AvatarModdedPreset.Value = slot < 0 ? AvatarRules.DefaultNotSet : slot;
            Evaluate("E8-modded");
        }

        internal static void SetVanilla(int slot)
        {
            if (Plugin.AvatarVanillaPreset == null) return;
            // A slot that is not usable is refused whatever route it came by.
            if (slot >= 0 && !VanillaUsable(slot)) return;
            // Reached only for the not-set value or a slot that passed VanillaUsable.
            Plugin.AvatarVanillaPreset.Value = slot < 0 ? AvatarRules.DefaultNotSet : slot;
            Evaluate("E8-vanilla");
        }

        // The timer tick: runs every 15th frame.
        internal static void Tick()
        {
            // At 60 frames a second this runs four times a second. Painting and restoration each
            // have their own catch, so one failing does not stop the other.
            if (Time.frameCount % 15 != 0) return;
            try { PaintRings(); } catch { }
            try { DeferredRestoration(); } catch { }
        }

        private static void DeferredRestoration()
        {
            int home = ReadHome();
            // Without a stored home there is nothing to restore. If reading the room state throws,
            // the pass is skipped.
            if (home < 0) return;
            bool off;
            try { off = !PhotonNetwork.InRoom; }
            catch { return; }
            if (!new AvatarRules().RestorationOwed(home, off)) return;
            // Lines from these evaluations carry an "E13-" tag, so the cap in Line limits them.
            Evaluate("E13-deferred");
        }

        // The cached grid, or a rescan; null when the grid is not showing or
        // a rescan is throttled.
        private static List<CharacterCreatorPortrait> TickPortraits()
        {
            // A cached grid is used only to tell that the menu is hidden, and then nothing is
            // scanned. While the grid is visible, or none is cached, MenuPortraits runs again.
            // Inside a room, an empty earlier scan holds the next one off until tickGridRescanAt.
            List<CharacterCreatorPortrait> port = tickGrid;
            bool haveGrid = port != null && port.Count > 0 && port[0] != null;
            if (haveGrid && !port[0].gameObject.activeInHierarchy) return null;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            bool inRoom = PhotonNetwork.InRoom;
            if (!haveGrid && inRoom && now < tickGridRescanAt)
                return null;
            port = MenuPortraits();
            long scanTicks = System.Diagnostics.Stopwatch.GetTimestamp() - now;
            if (inRoom) PerfGate.Hit("AvatarRingScan");
            if (scanCostLines < 3)
            {
                scanCostLines++;
                // Converts Stopwatch ticks to milliseconds: 25,000 ticks at a frequency of
                // 10,000,000 is 2.50 ms.
                double ms = scanTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                Plugin.Log.LogInfo($"[AVATAR] ring grid scan {scanCostLines}/3: {ms.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} ms, {port.Count} portrait(s), inRoom={inRoom}");
            }
            tickGrid = port;
            // Only an empty scan sets the delay; a scan that finds portraits leaves it as it was.
            if (port.Count == 0) tickGridRescanAt = now + (long)(TickGridRescanSeconds * System.Diagnostics.Stopwatch.Frequency);
            return port;
        }

        private static void PaintRings()
        {
            List<CharacterCreatorPortrait> port = TickPortraits();
            if (port == null || port.Count == 0
                || !port[0].gameObject.activeInHierarchy) return;
            EnsureRings();
            AvatarSetting s = ReadSetting();
            AvatarFaceIds[] faces = ReadFaces(CharacterCreatorHandler.instance);
            AvatarLoaderView loader = ReadLoader();
            var rules = new AvatarRules();
            foreach (CharacterCreatorPortrait p in port)
            {
                int slot = p.transform.GetSiblingIndex();
                bool modded = slot == s.Modded;
                bool vanilla = slot == s.Vanilla;
                // Red comes before the other markings: a vanilla slot that fails the usability
                // rule is red even when it is also the modded default. Otherwise the order is
                // both, gold, blue, then no ring.
                Sprite spr = vanilla
                    && !rules.Usable(slot, AvatarFacing.Vanilla, faces, loader) ? ringRed
                    : modded && vanilla ? ringBoth
                    : modded ? ringGold
                    : vanilla ? ringBlue
                    : null;
                Transform ex = p.transform.Find(RingName);
                // A portrait with no marking hides its ring without destroying it, so the ring is
                // reused when the slot is marked again.
                if (spr == null) { if (ex) ex.gameObject.SetActive(false); continue; }
                GameObject ring;
                if (ex == null)
                {
                    ring = UIFactory.CreatePanel(RingName, p.transform, Color.white, null);
                    Component im = ring.GetComponent(UIFactory.tImage);
                    // raycastTarget is set to false through reflection, so the ring drawn over the
                    // portrait does not catch the clicks meant for it.
                    if (im != null) UIFactory.tImage.GetProperty("raycastTarget", BindingFlags.Public | BindingFlags.Instance)?.SetValue(im, false);
                    RectTransform rt = ring.GetComponent<RectTransform>();
                    // Offsets of 4 push the ring 4 units out from its anchors on every side,
                    // framing the portrait.
                    rt.offsetMin = new Vector2(-4, -4);
                    rt.offsetMax = new Vector2(4, 4);
                }
                else ring = ex.gameObject;
                ring.SetActive(true);
                // Moved to the last sibling on every pass, so it draws over the portrait's other
                // children.
                ring.transform.SetAsLastSibling();
                UIFactory.SetImageSprite(ring, spr);
            }
            PaintLegend(port[0].transform.parent);
        }

        private static void PaintLegend(Transform gridParent)
        {
            // The legend hangs on the grid's parent, not the grid, so it is not one of the grid's
            // children.
            Transform host = gridParent != null ? gridParent.parent : null;
            if (host == null) return;
            Transform lt = host.Find(LegendName);
            Component tmp = null;
            if (lt == null)
            {
                // 258: TextMeshPro's top alignment.
                tmp = (Component)UIFactory.CreateText(LegendName, host, "", 14, Color.white,
                    258, new Vector2(620, 110), richText: true);
                // Lands above the grid without shifting the portraits.
                GameObject lo = tmp.gameObject;
                try
                {
                    Component le = lo.AddComponent(UIFactory.tLE);
                    UIFactory.tLE.GetProperty("ignoreLayout", BindingFlags.Public | BindingFlags.Instance)?.SetValue(le, true);
                }
                catch { }
            }
            else
            {
                // An existing legend's text component is found by its type name.
                foreach (Component c in lt.GetComponents<Component>())
                    if (c != null && c.GetType().Name == "TextMeshProUGUI") { tmp = c; break; }
            }
            if (tmp == null) return;
            RectTransform tr = tmp.GetComponent<RectTransform>();
            RectTransform gr = gridParent as RectTransform;
            if (tr != null && gr != null)
            {
                // Centred under the grid, top edge just below its bottom.
                tr.pivot = new Vector2(0.5f, 1f);
                Rect gr_rect = gr.rect;
                // Set on every pass, not only when the legend is created: a point 6 units below
                // the grid's bottom edge, taken from grid-local space into world space.
                tr.position = gr.TransformPoint(new Vector3(gr_rect.center.x, gr_rect.yMin - 6f, 0f));
            }
            UIFactory.SetTextRaw(tmp, I18n.Tr("Avatar defaults") + "\n<color=#FFD94D>" + I18n.Tr("Gold ring: your modded default") + "</color>\n<color=#7FD4FF>" + I18n.Tr("Blue ring: your vanilla default") + "</color>\n"
                + I18n.Tr("Both rings: this preset is both of your defaults")
                + "\n<color=#FF6B6B>" + I18n.Tr("Red ring: this preset has items an unmodded player cannot see, so it cannot be your vanilla default") + "</color>");
        }

        // Ring sprites: a 64x64 square with an outer and an inner band.
        // Created once, rebuilt if a destroyed scene took them.
        private static void EnsureRings()
        {
            // The bool check on each sprite is false once Unity has destroyed it, so a lost sprite
            // makes all four be rebuilt.
            if (ringsBuilt && ringGold && ringBlue && ringBoth && ringRed) return;
            Color gold = new Color(1f, 0.851f, 0.302f), blue = new Color(0.498f, 0.831f, 1f),
                red = new Color(1f, 0.42f, 0.42f);
            ringGold = RingSprite("CR_AvRingGold", gold, gold);
            ringBlue = RingSprite("CR_AvRingBlue", blue, blue);
            ringBoth = RingSprite("CR_AvRingBoth", gold, blue);
            ringRed = RingSprite("CR_AvRingRed", red, red);
            ringsBuilt = true;
        }

        private static Sprite RingSprite(string name, Color outer, Color inner)
        {
            var tex = new Texture2D(64, 64, TextureFormat.ARGB32, false);
            tex.name = name;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[64 * 64];
            var clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // d is the pixel's distance to the nearest edge. Distances 0 to 2 take the
                    // outer colour, 3 to 5 the inner colour, and the rest is clear. For example,
                    // pixel (4, 30) has d = 4 and is inner.
                    int d = Math.Min(Math.Min(x, y), Math.Min(63 - x, 63 - y));
                    px[y * 64 + x] = d < 3 ? outer : d < 6 ? inner : clear;
                }
            tex.SetPixels(px);
            // Uploads the pixels without mipmaps and marks the texture as no longer readable from
            // script.
            tex.Apply(false, true);
            // The 8-pixel border on each side encloses both 3-pixel bands.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f),
                64f, 0, SpriteMeshType.FullRect, new Vector4(8, 8, 8, 8));
            s.name = name;
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }

    // E1: evaluates once the game has loaded its faces.
    [HarmonyPatch(typeof(CharacterCreatorHandler), "LoadFaces")]
    internal static class AvatarLoadFacesPatch
    {
        /// <summary>
        /// Logs the stored home at launch before running the first evaluation.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                Plugin.Log.LogInfo($"[AVATAR] LoadFaces postfix attached; launch evaluation (home {(Plugin.AvatarHomeSlot != null ? Plugin.AvatarHomeSlot.Value : AvatarRules.DefaultNotSet)})");
                AvatarDefaults.Evaluate("E1-launch");
            }
            catch (Exception e) { AvatarDefaults.Warn($"[AVATAR] E1-launch hook failed: {e.Message}"); }
        }
    }

    // E9: only selects with faceID 0. A select fired by this mod's own apply
    // is deferred rather than evaluated.
    [HarmonyPatch(typeof(CharacterCreatorHandler), "SelectFace")]
    internal static class AvatarSelectFacePatch
    {
        /// <summary>
        /// Harmony binds faceID by name to SelectFace's parameter. Selects with any other id return
        /// without evaluating.
        /// </summary>
        private static void Postfix(int faceID)
        {
            try
            {
                if (faceID != 0) return;
                // Inside the mod's own apply, the select is only counted; Apply reads the count
                // back when it checks the slot.
                if (new AvatarRules().DefersSelectEdge(AvatarDefaults.OwnedApplyDepth))
                {
                    AvatarDefaults.SelectEdgeDeferred();
                    return;
                }
                AvatarDefaults.Evaluate("E9-select");
            }
            catch (Exception e) { AvatarDefaults.Warn($"[AVATAR] E9-select hook failed: {e.Message}"); }
        }
    }

    // E5: evaluates before a player body is created.
    [HarmonyPatch(typeof(PlayerAssigner), "CreatePlayer")]
    [HarmonyPriority(700)]
    internal static class AvatarCreatePlayerPatch
    {
        /// <summary>
        /// Priority 700 is above Harmony's default priority, so this prefix runs before
        /// default-priority prefixes on CreatePlayer.
        /// </summary>
        private static void Prefix()
        {
            try { AvatarDefaults.Evaluate("E5-spawn"); }
            catch (Exception e) { AvatarDefaults.Warn($"[AVATAR] E5-spawn hook failed: {e.Message}"); }
        }
    }
}
