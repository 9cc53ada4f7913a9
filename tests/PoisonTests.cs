using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // Poison v3 through the plugin as the example host starts it: each client of a poison hit is
    // played in turn in the Photon stand-in's room, with what one sends delivered to the next.
    // Then the cores' edges the sync relies on.
    public class PoisonTests
    {
        private const float Damage = 40f;   // four ticks of 10

        // This client as `me` with a remote fighter of `them`, both alive and the activation acked.
        private static (Player mine, Player theirs, Photon.Realtime.Player remote) Client(string room, int me, int them)
        {
            World.Reset();
            PhotonHost.Sent.Clear();
            PhotonHost.EnterRoom(room, null, me);
            Hashtable props = World.Ids(them);
            props[PoisonSync.CapKey] = V3Wire.Protocol;
            var remote = PhotonHost.AddRemotePlayer(them, "Rival", props);
            Player mine = World.Fighter(World.Local, me * 1000 + 1), theirs = World.Fighter(remote, them * 1000 + 1, 5f);
            EngineLoop.Step();
            mine.data.healthHandler.Revive();
            theirs.data.healthHandler.Revive();
            EngineLoop.Run(1.2f);
            object[] activate = Wire(0).Last(m => (byte)m[0] == V3Wire.TypeActivate);
            Deliver(remote, them * 1000 + 1, V3Wire.Ack((int)activate[2], me));
            EngineLoop.Step();
            Assert.Contains("[POISON-SYNC] v3 on a=" + activate[2] + " fighters=2", Host.Log);
            return (mine, theirs, remote);
        }

        private static List<object[]> Wire(int from) =>
            PhotonHost.Sent.Skip(from).Where(s => s.Method == "RPCA_PoisonV3").Select(s => (object[])s.Args[0]).ToList();

        private static void Deliver(Photon.Realtime.Player from, int view, object[] m) =>
            PhotonHost.Deliver(from, view, "RPCA_PoisonV3", (object)m);

        // A bullet with one poison effect, owned by the shooter's client.
        private static ProjectileHit Bullet(Player shooter, int viewId)
        {
            var go = new GameObject("Bullet " + viewId);
            PhotonView view = go.AddComponent<PhotonView>();
            view.ViewID = viewId;
            view.Owner = shooter.data.view.Owner;
            ProjectileHit hit = go.AddComponent<ProjectileHit>();
            hit.ownPlayer = shooter;
            hit.damage = Damage;
            var effect = new GameObject("Poison");
            effect.transform.parent = go.transform;
            effect.AddComponent<RayHitPoison>();
            return hit;
        }

        [Fact]
        public void APoisonHitLandsEachTickOnceOnTheVictimOnBothSidesOfTheWire()
        {
            // Client 1 shoots client 2's fighter: the claim goes to the victim's owner.
            var (shooter, victim, _) = Client("ranked_poison_a", 1, 2);
            Bullet(shooter, 1501).Hit(new HitInfo { transform = victim.transform });
            float afterBullet = victim.data.health;
            object[] claim = Wire(0).Single(m => (byte)m[0] == V3Wire.TypeClaim);
            Assert.Equal(new object[] { 2001, 1501 }, claim.Skip(2).Take(2).ToArray());
            Assert.Equal(2, PhotonHost.Sent.Last(s => s.Method == "RPCA_PoisonV3" && ((object[])s.Args[0])[0].Equals(V3Wire.TypeClaim)).To);
            Assert.Contains("[POISON-CLAIM] arm from=1 c=" + claim[4] + " proj=1501 victim=2001 outcome=sent", Host.Log);
            EngineLoop.Run(3f);
            Assert.Equal(afterBullet, victim.data.health);

            // Client 2, the victim's owner, starts the poison from the claim and streams its ticks.
            var (own, shooterThere, one) = Client("ranked_poison_b", 2, 1);
            Bullet(shooterThere, 1501);
            Deliver(one, 1001, claim);
            Assert.Contains("outcome=started streams=1 first=s1501", Host.Log);
            EngineLoop.Run(3f);
            Assert.Equal(100f - Damage, own.data.health, 3);
            List<object[]> stream = Wire(0).Where(m => (byte)m[0] != V3Wire.TypeActivate && (byte)m[0] != V3Wire.TypeAck).ToList();
            Assert.Equal(new byte[] { V3Wire.TypeLife, 0, 1, 1, 1, V3Wire.TypeSummary }, stream.Select(m => (byte)m[0]).ToArray());

            // Back on client 1 the stream lands once a tick, a repeated tick and the summary adding nothing.
            var (_, victimHere, two) = Client("ranked_poison_c", 1, 2);
            foreach (object[] m in stream.Take(3).Concat(stream.Skip(2))) Deliver(two, 2001, m);
            Assert.Equal(100f - Damage, victimHere.data.health, 3);
        }

        [Fact]
        public void AReviveInTheMiddleFlushesTheStreamAndTheOldLifeLandsNoMore()
        {
            var (own, shooter, one) = Client("ranked_poison_revive", 2, 1);
            Bullet(shooter, 1502);
            Deliver(one, 1001, V3Wire.Claim(2001, 1502, 7, 0, 1, default(LifeEpoch)));
            EngineLoop.Run(0.6f);   // two ticks in
            own.data.healthHandler.Revive();
            Assert.Contains("[POISON-SYNC] close view=2001 s=1502 committed=2 blocked=0 to=1 why=flush", Host.Log);
            EngineLoop.Run(3f);
            Assert.Equal(own.data.maxHealth, own.data.health);
            object[] summary = Wire(0).Last(m => (byte)m[0] == V3Wire.TypeSummary);
            Assert.Equal(2, summary[14]);
        }

        [Fact]
        public void AStaleLifeIsRefusedASilentClaimIsReportedAndAPointKeepsOnlyItsOwnTicks()
        {
            // A stream for a life older than the victim's fence lands nothing.
            var (shooter, victim, two) = Client("ranked_poison_edges", 1, 2);
            victim.data.healthHandler.RPCA_Die_Phoenix(Vector2.zero);
            Deliver(two, 2001, V3Wire.Summary(2001, 2600, default(LifeEpoch), 10f, 0f, 0f, 1f, 0f, 1, true, 0, 2,
                PoisonLedgerCore.Mask(new[] { 0, 1 }, 2), PoisonLedgerCore.Mask(new int[0], 2), 1));
            EngineLoop.Step();
            Assert.Equal(100f, victim.data.health);

            // A claim the victim's owner never answers is reported silent.
            int sent = PhotonHost.Sent.Count;
            Bullet(shooter, 1503).Hit(new HitInfo { transform = victim.transform });
            object claim = Wire(sent).Single()[4];
            EngineLoop.Run(3.2f);
            Assert.Contains("[POISON-SYNC] silence c=" + claim + " proj=1503 victim=2001 arm=local-only c=" + claim, Host.Log);

            // The owner retains this point's streams for a newcomer; a new point drops them.
            var (own, rival, one) = Client("ranked_poison_point", 2, 1);
            Bullet(rival, 1504);
            Deliver(one, 1001, V3Wire.Claim(2001, 1504, 1, 0, 1, default(LifeEpoch)));
            EngineLoop.Run(3f);
            // The room callbacks hand each entrant to the sync.
            sent = PhotonHost.Sent.Count;
            PhotonHost.AddRemotePlayer(3, "Late");
            object[] replay = Wire(sent).Single(m => (byte)m[0] == V3Wire.TypeSummary);
            Assert.Equal(new byte[] { 0b1111 }, (byte[])replay[15]);
            Assert.Equal(3, PhotonHost.Sent.Last().To);
            PoisonSync.NotePointBoundary(GM_ArmsRace.instance);
            sent = PhotonHost.Sent.Count;
            PhotonHost.AddRemotePlayer(4, "Later");
            Assert.Empty(Wire(sent));
        }
    }
}
