using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CompetitiveRounds
{
    // The dance emotes: a dance moves two channels of a player's rig, the body (its
    // PlayerWobblePosition) and the arm (its IKArmMove target), by PlayerCardMotion around where
    // they stood when it began, and puts them back when it ends. One dance a player; a preview is
    // the player's own look at a dance and plays whatever the window says.
    internal static class DanceEmotes
    {
        private sealed class Dance
        {
            internal Player Player;
            internal string Id;
            internal bool Preview;
            internal float Start;
            internal Transform Wobble, Arm;
            internal Vector3 WobbleHome, ArmHome;
        }

        private static readonly List<Dance> _dances = new List<Dance>();

        internal static int ActiveCount => _dances.Count;

        // A channel is dead while a playing dance finds nothing of the rig to move on it.
        internal static bool WobbleChannelDead { get; private set; }
        internal static bool ArmChannelDead { get; private set; }

        // Dances play while no battle is on, so a dance never moves a fighter in a fight.
        internal static bool WindowOpen()
        {
            return GameManager.instance == null || !GameManager.instance.battleOngoing;
        }

        internal static Player LocalPlayer()
        {
            PlayerManager pm = PlayerManager.instance;
            if (pm == null || pm.players == null) return null;
            return pm.players.Find(p => p != null && p.data != null && p.data.view != null && p.data.view.IsMine);
        }

        // Binds each dance's channels to its player's rig; a rig rebuilt since (its old parts
        // destroyed) is found again.
        internal static void Hook()
        {
            foreach (Dance d in _dances)
            {
                if (d.Player == null) continue;
                if (d.Wobble == null)
                {
                    PlayerWobblePosition wp = d.Player.GetComponentInChildren<PlayerWobblePosition>(true);
                    if (wp != null) { d.Wobble = wp.transform; d.WobbleHome = d.Wobble.position; }
                }
                if (d.Arm == null)
                {
                    IKArmMove ik = d.Player.GetComponentInChildren<IKArmMove>(true);
                    if (ik != null && ik.target != null) { d.Arm = ik.target; d.ArmHome = d.Arm.position; }
                }
            }
        }

        // Every frame: a dance whose player is gone ends, one outside the window ends unless it is
        // a preview; the rest move their channels.
        internal static void Tick()
        {
            foreach (Dance d in _dances.ToArray())
            {
                if (d.Player == null) _dances.Remove(d);
                else if (!d.Preview && !WindowOpen()) End(d, "the window closed");
            }
            bool wobbleDead = false, armDead = false;
            foreach (Dance d in _dances)
            {
                Vector3 o = PlayerCardMotion.At(d.Id, Time.time - d.Start);
                if (d.Wobble != null) d.Wobble.position = d.WobbleHome + new Vector3(0f, o.y, 0f);
                else wobbleDead = true;
                if (d.Arm != null) d.Arm.position = d.ArmHome + o;
                else armDead = true;
            }
            if (wobbleDead != WobbleChannelDead || armDead != ArmChannelDead)
                Plugin.Log.LogInfo("[DANCE] channels: wobble " + (wobbleDead ? "dead" : "live") + ", arm " + (armDead ? "dead" : "live"));
            WobbleChannelDead = wobbleDead;
            ArmChannelDead = armDead;
        }

        // The same id again turns the preview off; another id replaces it.
        internal static void TogglePreview(string id)
        {
            Dance cur = _dances.Find(d => d.Preview);
            if (cur != null)
            {
                End(cur, "preview off");
                if (cur.Id == id) return;
            }
            if (!PlayerCardMotion.IsDance(id)) { Plugin.Log.LogInfo("[DANCE] preview " + id + ": not a dance"); return; }
            Player me = LocalPlayer();
            if (me == null) { Plugin.Log.LogInfo("[DANCE] preview " + id + " refused: no local player"); return; }
            Begin(me, id, true);
        }

        internal static void StopPreview()
        {
            Dance cur = _dances.Find(d => d.Preview);
            if (cur != null) End(cur, "preview off");
        }

        // The local player dances the given dance, as the wheel installs one.
        internal static bool DevInstallLocal(int suid)
        {
            Player me = LocalPlayer();
            if (suid <= 0 || me == null || !WindowOpen()) return false;
            Begin(me, suid.ToString(CultureInfo.InvariantCulture), false);
            return true;
        }

        // Leaving the room ends every dance.
        internal static void OnRoomLeft()
        {
            foreach (Dance d in _dances.ToArray()) End(d, "room left");
        }

        private static void Begin(Player p, string id, bool preview)
        {
            Dance old = _dances.Find(d => d.Player == p);
            if (old != null) End(old, "replaced");
            _dances.Add(new Dance { Player = p, Id = id, Preview = preview, Start = Time.time });
            Hook();
            Plugin.Log.LogInfo("[DANCE] " + (preview ? "preview " : "dance ") + id + " on player " + p.PlayerID);
        }

        private static void End(Dance d, string why)
        {
            if (d.Wobble != null) d.Wobble.position = d.WobbleHome;
            if (d.Arm != null) d.Arm.position = d.ArmHome;
            _dances.Remove(d);
            Plugin.Log.LogInfo("[DANCE] " + (d.Preview ? "preview " : "dance ") + d.Id + " ended: " + why);
        }
    }
}
