/*
 * Builds and resets the scene the tests share: a lazily created Managers object holding
 * GameManager, GM_ArmsRace and PlayerManager, and fighters assembled from the components the fixes
 * touch. Reset must run before fighters are made, because it destroys every Player, clears the
 * list, stops play, zeros all scores and leaves the room.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds.Tests
{
    // The game's side of a test: its managers, a room, and fighters built as the game builds them.
    internal static class World
    {
        private static GameObject managers;

        // A fresh scene: the plugin started, no room, no fighters, no game playing, no score.
        internal static void Reset()
        {
            // Reading Host.Plugin makes sure the plugin is started before any manager exists.
            _ = Host.Plugin;
            // The managers persist across tests, and only their state is reset below.
            if (managers == null)
            {
                managers = new GameObject("Managers");
                managers.AddComponent<GameManager>();
                managers.AddComponent<GM_ArmsRace>();
                managers.AddComponent<PlayerManager>();
            }
            foreach (Player p in PlayerManager.instance.players.ToArray()) Object.Destroy(p.gameObject);
            // A second pass catches fighters that never reached the list, such as ones whose Start
            // is still waiting for ids.
            foreach (Player p in Object.FindObjectsOfType<Player>()) Object.Destroy(p.gameObject);
            PlayerManager.instance.players.Clear();
            GameManager.instance.isPlaying = false;
            GM_ArmsRace.instance.p1Points = GM_ArmsRace.instance.p2Points = GM_ArmsRace.instance.p1Rounds = GM_ArmsRace.instance.p2Rounds = 0;
            PhotonNetwork.LeaveRoom();
            // Destroy in Unity is deferred, so this Step lets the destroys and leaving the room
            // take effect before a test builds anew.
            EngineLoop.Step();
        }

        internal static Photon.Realtime.Player Local => PhotonNetwork.LocalPlayer;

        // A fighter owned by the given actor; Player.Start runs on the next frame.
        internal static Player Fighter(Photon.Realtime.Player owner, int viewId, float x = 0f, int team = 0)
        {
            var go = new GameObject("Player " + viewId);
            go.transform.position = new Vector3(x, 0f, 0f);
            PhotonView view = go.AddComponent<PhotonView>();
            view.ViewID = viewId;
            view.Owner = owner;
            Player player = go.AddComponent<Player>();
            CharacterData data = go.AddComponent<CharacterData>();
            player.data = data;
            // Both ids start at the team value. Tests overwrite m_playerID where they need a
            // particular slot.
            player.m_playerID = player.m_teamID = team;
            data.player = player;
            data.view = view;
            data.healthHandler = go.AddComponent<HealthHandler>();
            data.block = go.AddComponent<Block>();
            data.stats = go.AddComponent<CharacterStatModifiers>();
            go.AddComponent<DamageOverTime>();
            // The weapon sits on a child object named Gun, and its gun's player points back to
            // this fighter.
            var arm = new GameObject("Gun");
            arm.transform.parent = go.transform;
            data.weaponHandler = arm.AddComponent<WeaponHandler>();
            data.weaponHandler.gun = arm.AddComponent<Gun>();
            data.weaponHandler.gun.player = player;
            return player;
        }

        internal static void MainCamera()
        {
            if (MainCam.instance != null) return;
            var go = new GameObject("MainCamera");
            go.AddComponent<Camera>();
            go.AddComponent<MainCam>();
        }

        /// <summary>
        /// Publishes the same value as both player id and team id; for example, Ids(1) gives player
        /// 1 on team 1.
        /// </summary>
        internal static Hashtable Ids(int id) => new Hashtable { { Player.VAR_PLAYERID, id }, { Player.VAR_TEAMID, id } };
    }
}
