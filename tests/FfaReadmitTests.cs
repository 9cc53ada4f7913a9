using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CompetitiveRounds.Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static CompetitiveRounds.FfaReadmitEntryRules;

namespace CompetitiveRounds.Tests
{
    // FFA readmission through the plugin as the example host starts it, against the server
    // stand-in's FFA lobby and rooms of the Photon stand-in: the match goes on past a rival's
    // leave; a fighter who left is offered its held seat, takes it and is back in the room as a
    // late entry; an offer taken after the hold ended is refused, and the next lobby's leave is
    // offered again. Then the entry rules' and late-entry records' decisions.
    public class FfaReadmitTests
    {
        private static ApiServer.ApiServer Server => ApiTests.Server;
        private static readonly string[] Rivals = { "76561190000000031", "76561190000000032", "76561190000000033" };

        // A button of a bar ("Yes"), clicked where it is drawn (GUI y runs down from the top).
        internal static void ClickDrawn(string text)
        {
            EngineLoop.Step();
            GUI.Drawing yes = Assert.Single(GUI.Drawn, d => d.text == text);
            Input.Click(new Vector3(yes.rect.x + yes.rect.width / 2f, Screen.height - (yes.rect.y + yes.rect.height / 2f), 0f));
            EngineLoop.Step();
        }

        // The local fighter leaves the room and asks for its offer, which the server answers with
        // the seat it now holds.
        private static void LeaveForTheOffer(string lobby)
        {
            PhotonNetwork.LeaveRoom();
            ApiTests.Until(() => FfaReadmit.BarVisible);
            Assert.Equal(lobby, FfaReadmit.State.Lobby);
        }

        [Fact]
        public void AnFfaMatchGoesOnPastARivalsLeaveAndWhoLeftTakesItsHeldSeatBackLateButNotPastTheHold()
        {
            ApiTests.SignedIn();
            ExampleHost.GameNetwork(true);
            int size = Server.FfaLobbySize, hold = Server.FfaHoldSeconds;
            Server.FfaLobbySize = 4;
            int mark = Host.Log.Length;
            try
            {
                foreach (string sid in Rivals)
                    Server.Call("POST", "/api/v1/queue/ffa/join", "{\"steam_id\":\"" + sid + "\"}", ApiTests.Rival(sid));
                NativeUI.SetDataConsent(true);
                QueueJoinTests.QueueView("QueueJoin_ffa");
                ApiTests.Until(() => PlayerAssigner.instance.hasCreatedLocalPlayer);
                string room = PhotonNetwork.CurrentRoom.Name, lobby = FfaAssembly.ReadmitPin.Lobby;
                int slot = Plugin.PendingFfaSlot;
                Assert.True(FfaAssembly.ReadmitLobby);
                var rivals = new Photon.Realtime.Player[Rivals.Length];
                for (int i = 0; i < Rivals.Length; i++)
                    rivals[i] = PhotonHost.AddRemotePlayer(i + 2, "Rival" + (i + 1), new Hashtable { { "u_id", Rivals[i] } });

                // A rival leaves; the others' match goes on.
                PhotonHost.RemovePlayer(rivals[2]);
                EngineLoop.Run(1f);
                Assert.Equal(room, PhotonNetwork.CurrentRoom?.Name);
                Assert.DoesNotContain("<DoDisconnect>", Host.Log.Substring(mark));

                LeaveForTheOffer(lobby);
                // A frame on, the bar counts down what the server says is left of the hold's 30 s
                // (on its own clock, so a slow answer leaves a second or two less).
                EngineLoop.Step();
                Assert.InRange(FfaReadmit.BarSeconds, 25, 30);
                Assert.Contains(GUI.Drawn, d => d.text == "Your FFA match is still running. Rejoin? " + FfaReadmit.BarSeconds + "s");
                ClickDrawn("Yes");
                ApiTests.Until(() => FfaReadmit.State.State == RdmState.Admitted);
                Assert.Equal(room, PhotonNetwork.CurrentRoom.Name);
                // The join couriered the claim's round and token.
                Assert.Equal(RdtValue(1, FfaReadmit.State.Token), PhotonNetwork.LocalPlayer.CustomProperties[RdtProp]);
                // The late entrant's fighter comes into the game; the entry then completes.
                World.Fighter(World.Local, 401, team: slot);
                ApiTests.Until(() => FfaReadmit.State.State == RdmState.Entered);
                Assert.Equal(slot, FfaReadmit.State.Slot);
                Assert.True(FfaLateEntry.ReadmitEntryCompleted(lobby, 1));
                FfaLateRules.EpochEntry entry;
                Assert.True(FfaLateRules.KindREntry(FfaLateEntry.Record, slot, -1, out entry));
                Assert.Equal(PhotonNetwork.LocalPlayer.ActorNumber, entry.Actor);
                Assert.Contains("[FFA-RDM] bound lobby=" + lobby.Substring(0, 8) + " slot=" + slot + " n=1", Host.Log);
                // The room's census held the departed rival's seat (slot 2); the seat taken back is no longer held.
                Assert.Matches("\"holds\":\\[\\{\"slot\":2,\"hold_s\":\\d+\\}\\]", Server.Call("GET", "/api/v1/ffa/state?steam_id=" + Rivals[0], null, ApiTests.Rival(Rivals[0])).body);

                // A second leave under a short hold: the offer shows, but is taken after the
                // server's hold ended (real time passes while the game's clock stands).
                Server.FfaHoldSeconds = 1;
                LeaveForTheOffer(lobby);
                Assert.Equal(2, FfaReadmit.State.N);
                Thread.Sleep(1100);
                ClickDrawn("Yes");
                ApiTests.Until(() => FfaReadmit.State.State == RdmState.Refused);
                EngineLoop.Step();
                Assert.Equal("hold_lapsed", FfaReadmit.State.LastReason);
                Assert.Contains(GUI.Drawn, d => d.text == "The seat was released before you returned");
                Assert.False(FfaReadmit.BarVisible);

                // Queued again through the view, the player is seated in another lobby, whose
                // leave is offered its own seat.
                Server.FfaHoldSeconds = hold;
                foreach (string sid in Rivals)
                    Server.Call("POST", "/api/v1/queue/ffa/join", "{\"steam_id\":\"" + sid + "\"}", ApiTests.Rival(sid));
                QueueJoinTests.QueueView("QueueJoin_ffa");
                ApiTests.Until(() => FfaAssembly.ReadmitPin.Lobby != lobby && FfaAssembly.ReadmitLobby);
                NativeUI.Close();
                EngineLoop.Step();
                LeaveForTheOffer(FfaAssembly.ReadmitPin.Lobby);
            }
            finally
            {
                Server.FfaLobbySize = size;
                Server.FfaHoldSeconds = hold;
                ApiClient.FfaLeaveQueue(ApiTests.Me, "test");
                foreach (string sid in Rivals)
                    Server.Call("POST", "/api/v1/queue/ffa/leave", "{\"steam_id\":\"" + sid + "\"}", ApiTests.Rival(sid));
                NativeUI.Close();
                NativeUI.SetDataConsent(false);
                PhotonNetwork.LocalPlayer.CustomProperties.Remove(RdtProp);
                Plugin.ClearPendingRoom();
                // The match's slot outlives the leave (a readmission spawns through it) until the
                // next join; no other test's scene starts with an FFA match pending.
                Plugin.ClearPendingFfaSlot();
                PhotonHost.EnterRoom("after_ffa");
                EngineLoop.Step();
                ExampleHost.GameNetwork(false);
                World.Reset();
                ApiTests.Settle();
            }
        }

        // The client ladder: an offer installs, repeats refresh or are held; a claim needs its
        // token and room; a bind needs kind "r" and a game; answers of another round are ignored;
        // the one re-bind; a hold running out probes from an offer and leaves from a held rung;
        // an entered seat takes only a newer round of its lobby.
        [Fact]
        public void TheReadmitLadderMovesOnlyOnTheAnswersItsRungTakes()
        {
            var c = new RdmClient();
            Assert.Equal(RdmOffer.Accepted, Offer(c, "L", 2, 1, 30, 0f));
            Assert.Equal(RdmOffer.Refreshed, Offer(c, "L", 2, 1, 10, 5f));
            Assert.Equal(15f, c.HoldUntil);
            Assert.Equal(RdmNext.Probe, FfaReadmitEntryRules.Tick(c, 15f));
            Assert.Equal(RdmState.Lapsed, c.State);

            Offer(c, "L", 2, 1, 30, 0f);
            c.State = RdmState.Claiming;
            Assert.Equal(RdmNext.Probe, OnAnswer(c, "claim", new RdmAnswer { Status = "claimed", Room = "r" }, 1f));
            Assert.Equal("not_held", c.LastReason);

            Offer(c, "L", 2, 1, 30, 0f);
            c.State = RdmState.Claiming;
            Assert.Equal(RdmNext.None, OnAnswer(c, "claim", new RdmAnswer { Status = "claimed", Token = "t", Room = "r", N = 2 }, 1f));
            Assert.Equal(RdmNext.JoinRoom, OnAnswer(c, "claim", new RdmAnswer { Status = "claimed", Token = "t", Room = "r", N = 1, HoldS = 20 }, 1f));
            Assert.Equal((RdmState.Claimed, "t", 21f), (c.State, c.Token, c.HoldUntil));
            Assert.Equal(RdmOffer.Held, Offer(c, "L", 2, 1, 30, 2f));
            Assert.Equal(RdmOffer.Rejected, Offer(c, "M", 0, 1, 30, 2f));
            Assert.Equal(RdmNext.BindAgain, OnAnswer(c, "bind", new RdmAnswer { Status = "refused", Reason = "uncorroborated", Retry = 1 }, 2f));
            Assert.Equal(RdmState.Binding, c.State);
            Assert.Equal(RdmNext.ArmLate, OnAnswer(c, "bind", new RdmAnswer { Status = "admitted_late", Kind = "r", Game = 3, Actor = 7 }, 3f));
            Assert.Equal((RdmState.Admitted, 3, 7), (c.State, c.Game, c.Actor));
            Assert.Equal(RdmNext.None, FfaReadmitEntryRules.Tick(c, 100f));
            Assert.Equal(RdmNext.Done, OnAnswer(c, "entered", new RdmAnswer { Status = "entered" }, 4f));
            Assert.Null(c.Token);
            Assert.Equal(RdmOffer.Rejected, Offer(c, "L", 2, 1, 30, 5f));
            Assert.Equal(RdmOffer.Accepted, Offer(c, "L", 2, 2, 30, 5f));

            var held = new RdmClient { State = RdmState.Claimed, Lobby = "L", N = 1, Token = "t", HoldUntil = 10f };
            Assert.Equal(RdmNext.Leave, OnAnswer(held, "bind", new RdmAnswer { Status = "admitted_late", Kind = "s", Game = 3 }, 1f));
            held = new RdmClient { State = RdmState.Binding, Lobby = "L", N = 1, Token = "t", HoldUntil = 10f };
            Assert.Equal(RdmNext.Leave, FfaReadmitEntryRules.Tick(held, 10f));
            Assert.Equal(("hold_lapsed", null), (held.LastReason, held.Token));
        }

        // Which notice a refusal shows, what an abandon may drop and what the entry keeps, and
        // which offers reach the player.
        [Fact]
        public void RefusalsAbandonsAndOffersAreDecidedByTheirRules()
        {
            Assert.Equal(RefusalClass.Released, ClassOf("hold_lapsed"));
            Assert.Equal(RefusalClass.Ended, ClassOf("lobby_closed"));
            Assert.Equal(RefusalClass.OtherQueue, ClassOf("other_mode"));
            Assert.Equal(RefusalClass.Identity, ClassOf("actor_conflict"));
            Assert.Equal(RefusalClass.Other, ClassOf(null));

            var c = new RdmClient { State = RdmState.Offered, Lobby = "L", Room = "R" };
            Assert.False(FfaReadmitEntryRules.Abandon(c, "L", false));
            Assert.True(FfaReadmitEntryRules.Abandon(c, null, false, all: true));
            c = new RdmClient { State = RdmState.Admitted, Lobby = "L", Room = "R", Token = "t" };
            Assert.False(MatchesRelease(c, "L", true, false));
            Assert.True(KeepEntered(c, true));
            Assert.False(KeepEntered(c, true, byRoom: true));
            Assert.True(KeepEntered(c, true, byRoom: true, enteredPostPending: true));
            Assert.True(ShouldRetireEntered(c, false));
            Assert.True(FfaReadmitEntryRules.Abandon(c, "R", true));
            Assert.Equal((RdmState.Abandoned, null), (c.State, c.Token));

            Assert.True(DiscoveryOffers(1, "L", 1, 5));
            Assert.False(DiscoveryOffers(1, "L", 0, 5));
            Assert.False(DiscoveryOffers(1, "L", 1, 0));
            Assert.Equal(BeltAct.Proceed, Belt(false, false, true, true, "true"));
            Assert.Equal(BeltAct.Offer, Belt(false, false, true, false, "true"));
            Assert.Equal(BeltAct.Refuse, Belt(false, false, false, false, "true"));
            Assert.Equal(BeltAct.Wait, Belt(false, false, false, false, "null"));

            var started = new List<int>();
            var released = new List<int>();
            HoldsDiff(new Dictionary<int, int> { [1] = 5, [2] = 5, [4] = 5 }, new Dictionary<int, int> { [3] = 9, [1] = 4 }, new[] { 4 }, started, released);
            Assert.Equal(new[] { 3 }, started);
            Assert.Equal(new[] { 2 }, released);
            Assert.True(PresenceDue(true, true, true, 10f, 5f));
            Assert.False(PresenceDue(true, true, true, 9.9f, 5f));
            Assert.False(PresenceDue(true, true, false, 10f, 5f));
        }

        // A late entrant's request and kind: an 'l' grant needs the late list and the roster; an
        // 'r' grant needs the slot's latest schema-2 'r' record entry (within the record's upto)
        // naming the sender, and a token hashing to its verifier.
        [Fact]
        public void LateEntriesAreAdmittedOnTheirGrantsRecordsAndTokens()
        {
            string verifier = Sha256Hex("tok");
            var rec = new FfaLateRules.EpochRecord();
            rec.Entries.Add(new FfaLateRules.EpochEntry(2, 5));
            rec.Entries.Add(EpochEntryOf(2, 5, "r", 1, 2, verifier.ToUpperInvariant()));
            rec.Entries.Add(EpochEntryOf(2, 9, "r", 2, 2, Sha256Hex("new")));
            rec.Entries.Add(EpochEntryOf(2, 5, "r", 3, 1, verifier));
            var grants = new[] { new FfaLateRules.GrantEntry { Slot = 2, Actor = 5, Kind = 'r' }, new FfaLateRules.GrantEntry { Slot = 3, Actor = 6, Kind = 'l' } };
            Func<int, bool> onRoster = s => s == 2 || s == 3;

            FfaLateRules.EpochEntry kr;
            Assert.True(FfaLateRules.KindREntry(rec, 2, 2, out kr));
            Assert.Equal(5, kr.Actor);
            Assert.True(FfaLateRules.KindREntry(rec, 2, -1, out kr));
            Assert.Equal(9, kr.Actor);
            Assert.False(FfaLateRules.KindREntry(rec, 3, -1, out kr));

            Assert.Equal(LateReq.Accept, LateRequest(5, grants, null, rec, 2, onRoster, RdtValue(1, "tok")));
            Assert.Equal(LateReq.RefuseToken, LateRequest(5, grants, null, rec, 2, onRoster, RdtValue(1, "bad")));
            Assert.Equal(LateReq.Ignore, LateRequest(5, grants, null, rec, -1, onRoster, RdtValue(1, "tok")));
            Assert.Equal(LateReq.Ignore, LateRequest(5, grants, null, rec, 2, s => false, RdtValue(1, "tok")));
            Assert.Equal(LateReq.Ignore, LateRequest(6, grants, new[] { new FfaLateRules.EpochEntry(4, 6) }, rec, -1, onRoster, null));
            Assert.Equal(LateReq.Accept, LateRequest(6, grants, new[] { new FfaLateRules.EpochEntry(3, 6) }, rec, -1, onRoster, null));
            Assert.Equal(LateReq.Ignore, LateRequest(7, grants, null, rec, -1, onRoster, null));

            Assert.Equal(true, KindRUnauthorized(5, 2, rec));
            Assert.Equal(false, KindRUnauthorized(9, 2, rec));
            Assert.Null(KindRUnauthorized(5, -1, rec));
            Assert.Equal('r', GrantKind("s", 2, 9, null, rec, false, false));
            Assert.Equal('r', GrantKind("s", 4, 8, null, null, true, true));
            Assert.Equal('l', GrantKind("l", 4, 8, null, rec, false, false));
            Assert.Equal('\0', GrantKind("l", 4, 0, null, rec, false, false));
            Assert.Equal(2, ReplaySlotAtKeep(rec, 2, 5, null));
            Assert.Equal(-1, ReplaySlotAtKeep(rec, -1, 5, null));
            Assert.Equal(-1, ReplaySlotAtKeep(rec, 2, 5, new[] { 5 }));
        }

        // The tailed state's codec and digest: a round trip keeps every slot, a malformed line
        // drops the whole tail, and the digest (FNV-1a 64, sixteen hex digits) does not depend on
        // the order of the slots.
        [Fact]
        public void TheTailedStateDecodesWholeOrNotAtAllAndDigestsInSlotOrder()
        {
            Assert.Equal("cbf29ce484222325", FfaLateRules.Hex16(FfaLateRules.Fnv64("")));
            Assert.Equal("af63dc4c8601ec8c", FfaLateRules.Hex16(FfaLateRules.Fnv64("a")));
            var t = new Tail { OfferGame = 2, OfferCycle = 1 };
            t.Slots.Add(new TailSlot { Slot = 1, Rounds = 2, Points = 3, Deck = { "Big:Gun" }, History = { HistoryEntry(1, false, 0, "Rare", "Big:Gun") }, DrawIndex = 4 });
            t.Slots.Add(new TailSlot { Slot = 0, Rounds = 1, Points = 0 });
            t.Ledger.Add("x");
            string[] picks = EncodePicks(t);
            Tail back = DecodePicks(picks, new[] { 7, 8 }, new[] { 1, 2 });
            Assert.Equal(ReadmitDigest(2, 1, "map", back), ReadmitDigest(2, 1, "map", DecodePicks(new[] { picks[0] }.Concat(picks.Skip(5).Take(2)).Concat(picks.Skip(1).Take(4)).Concat(picks.Skip(7)).ToArray(), new[] { 7, 8 }, new[] { 1, 2 })));
            Assert.NotEqual(ReadmitDigest(2, 1, "map", back), ReadmitDigest(2, 1, "map", DecodePicks(picks, null, null)));
            Assert.Equal((8, 2, "Big:Gun"), (back.SlotOf(1).PointsTotal, back.SlotOf(1).Kills, back.SlotOf(1).Deck[0]));
            Assert.True(ParseHistory(back.SlotOf(1).History[0], out _, out _, out _, out string rarity, out string name));
            Assert.Equal(("Rare", "Big:Gun"), (rarity, name));
            Assert.Null(DecodePicks(picks.Concat(new[] { "c:5:Orphan" }).ToArray(), null, null));
            Assert.Null(DecodePicks(picks.Concat(new[] { "z:1" }).ToArray(), null, null));
            Assert.True(GameAgrees(3, 3, 3));
            Assert.False(GameAgrees(3, 3, 2));
        }
    }
}
