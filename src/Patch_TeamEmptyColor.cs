/*
 * Two prefixes that take over PlayerManager team lookups when GetPlayersInTeam gives no usable
 * slot 0. Both let the original run when slot 0 exists and is non-null. Otherwise they take the
 * first non-null later team member, then the first non-null entry in players. If those fail,
 * GetColorFromTeam falls back to the skin for teamID wrapped into 0..3, and GetFirstPlayerInTeam
 * returns null. On an exception, each logs it and applies that same last fallback without running
 * the original.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CompetitiveRounds
{
    // `PlayerManager.GetColorFromTeam` and `GetFirstPlayerInTeam` index
    // `GetPlayersInTeam(...)[0]` with no empty check. When slot 0 is empty, fall
    // back to another player in the team, then to any player, then to a team slot.

    [HarmonyPatch(typeof(PlayerManager), "GetColorFromTeam")]
    internal class GetColorFromTeamEmptyTeamPatch
    {
        /// <summary>
        /// Returning false skips the original GetColorFromTeam and makes __result the value
        /// returned to the caller.
        /// </summary>
        private static bool Prefix(PlayerManager __instance, int teamID, ref PlayerSkin __result)
        {
            try
            {
                var team = __instance.GetPlayersInTeam(teamID);
                if (team != null)
                {
                    // Slot 0 is populated: vanilla handles it.
                    if (team.Length != 0 && team[0] != null)
                        return true;
                    // The search starts at index 1 because slot 0 is known to be null or missing
                    // here.
                    for (int i = 1; i < team.Length; i++)
                    {
                        if (team[i] != null)
                        {
                            __result = PlayerSkinBank.GetPlayerSkinColors(team[i].PlayerID);
                            return false;
                        }
                    }
                }
                var players = __instance.players;
                if (players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        if (players[i] != null)
                        {
                            __result = PlayerSkinBank.GetPlayerSkinColors(players[i].PlayerID);
                            return false;
                        }
                    }
                }
                // The double modulo keeps negative ids in range because C# % keeps the sign of the
                // dividend. Example: teamID=-1 gives (-1+4)%4=3, and teamID=6 gives (2+4)%4=2.
                __result = PlayerSkinBank.GetPlayerSkinColors((teamID % 4 + 4) % 4);
                return false;
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("GetColorFromTeamEmptyTeam", ex);
                // If the fallback lookup itself throws, that is swallowed and the prefix still
                // returns false.
                try { __result = PlayerSkinBank.GetPlayerSkinColors((teamID % 4 + 4) % 4); }
                catch { }
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerManager), "GetFirstPlayerInTeam")]
    internal class GetFirstPlayerInTeamEmptyTeamPatch
    {
        /// <summary>
        /// The same three-step search as the color patch, but it returns the Player itself, or null
        /// when neither the team nor players holds anyone.
        /// </summary>
        private static bool Prefix(PlayerManager __instance, int teamID, ref Player __result)
        {
            try
            {
                var team = __instance.GetPlayersInTeam(teamID);
                if (team != null)
                {
                    if (team.Length != 0 && team[0] != null)
                        return true;
                    for (int i = 1; i < team.Length; i++)
                    {
                        if (team[i] != null)
                        {
                            __result = team[i];
                            return false;
                        }
                    }
                }
                var players = __instance.players;
                if (players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        if (players[i] != null)
                        {
                            __result = players[i];
                            return false;
                        }
                    }
                }
                __result = null;
                return false;
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("GetFirstPlayerInTeamEmptyTeam", ex);
                __result = null;
                return false;
            }
        }
    }
}
