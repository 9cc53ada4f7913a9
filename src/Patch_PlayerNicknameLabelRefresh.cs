/*
 * Keeps the local Photon nickname usable and keeps the name labels on fighters matched to their
 * owners' nicknames. A postfix on PlayerName.Start attaches PlayerNicknameLabelRefresher, which
 * relabels on every enable, and then relabels once right away. PlayerNicknameRepairDriver checks
 * every CheckIntervalSeconds of unscaled time, or on the next Update after RequestImmediateCheck
 * or a room join, whether the local nickname is blank or the vanilla placeholder. If it is and
 * Steam is running, the driver sets the Steam persona name, republishes, and relabels. Attempts
 * are capped per room, and the counters reset whenever the observed room changes. The driver also
 * relabels an actor's fighters when that actor's name property changes.
 */
using System;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(PlayerName), "Start")]
    internal static class PlayerNicknameLabelRefreshPatch
    {
        [HarmonyPostfix]
        private static void AfterStart(PlayerName __instance)
        {
            try
            {
                if (__instance == null) return;
                // The component check keeps a PlayerName object from collecting more than one
                // refresher when Start runs again.
                if (__instance.GetComponent<PlayerNicknameLabelRefresher>() == null)
                    __instance.gameObject.AddComponent<PlayerNicknameLabelRefresher>();
                PlayerNicknameRepairDriver.RefreshLabel(__instance);
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("PlayerNicknameLabelRefresh", ex);
            }
        }

        [HarmonyCleanup]
        private static Exception Cleanup(MethodBase original, Exception exception)
        {
            return original != null ? exception : VanillaFixSupport.Cleanup("PlayerNicknameLabelRefresh", exception);
        }
    }

    internal sealed class PlayerNicknameRepairDriver : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// A nickname that still equals this placeholder after cleaning counts as unset and gets
        /// repaired.
        /// </summary>
        private const string VanillaPlaceholder = "PlayerName";
        private const int MaxRepairAttemptsPerRoom = 15;
        private const float CheckIntervalSeconds = 2f;

        /// <summary>
        /// This is the most recently awakened driver; RequestImmediateCheck uses it to reset that
        /// driver's timer.
        /// </summary>
        private static PlayerNicknameRepairDriver _instance;
        /// <summary>
        /// The static flag lets RequestImmediateCheck take effect even when no driver instance
        /// exists yet; the next driver Update that sees it consumes it.
        /// </summary>
        private static bool _immediateCheckPending;
        private Room _observedRoom;
        private int _repairAttempts;
        private bool _exhaustionLogged;
        private float _nextCheck;

        private void Awake()
        {
            _instance = this;
            _nextCheck = 0f;
            Plugin.Log?.LogInfo("[VANILLA-FIX] PlayerNicknameRepairDriver attached");
        }

        private void OnDestroy()
        {
            // The field is cleared only if it still points to this driver, so a newer driver's
            // registration survives when an older one is destroyed.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        internal static void RequestImmediateCheck()
        {
            _immediateCheckPending = true;
            if (_instance != null) _instance._nextCheck = 0f;
        }

        private void Update()
        {
            if (_immediateCheckPending)
            {
                _immediateCheckPending = false;
                _nextCheck = 0f;
            }

            // Unscaled time keeps the interval running while the time scale is zero. Example: a
            // check at now=10 sets the next one for 12.
            float now = UnityEngine.Time.unscaledTime;
            if (now < _nextCheck) return;
            // The next check time is set before the check, so a check that throws still waits the
            // full interval before the next try.
            _nextCheck = now + CheckIntervalSeconds;

            try { CheckLocalNickname(); }
            catch (Exception ex) { VanillaFixSupport.LogError("PlayerNicknameRepair", ex); }
        }

        public override void OnJoinedRoom()
        {
            // Joining resets the attempt counters for the new room and forces a check on the next
            // Update.
            BeginRoom(PhotonNetwork.CurrentRoom);
            RequestImmediateCheck();
        }

        public override void OnLeftRoom() => BeginRoom(null);

        // Relabel an actor's fighters whenever its nickname property changes.
        public override void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps)
        {
            try
            {
                // Only changes that include the ActorProperties.PlayerName key trigger
                // relabelling; other property updates are ignored.
                if (targetPlayer == null || changedProps == null ||
                    !changedProps.ContainsKey(ActorProperties.PlayerName)) return;
                RefreshActorLabels(targetPlayer);
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("PlayerNicknameLabelRefresh", ex);
            }
        }

        private void BeginRoom(Room room)
        {
            _observedRoom = room;
            _repairAttempts = 0;
            _exhaustionLogged = false;
            _nextCheck = 0f;
        }

        private void CheckLocalNickname()
        {
            // Outside a room or in offline mode nothing is repaired; the counters reset once, when
            // the observed room is dropped.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null)
            {
                if (_observedRoom != null) BeginRoom(null);
                return;
            }

            // The current room can change without OnLeftRoom having reset the
            // counters yet. Reset on the new room here.
            Room currentRoom = PhotonNetwork.CurrentRoom;
            if (!ReferenceEquals(_observedRoom, currentRoom)) BeginRoom(currentRoom);

            Photon.Realtime.Player localPlayer = PhotonNetwork.LocalPlayer;
            if (localPlayer == null) return;
            // A nickname that is already usable returns before any attempt is counted.
            if (!NeedsRepair(PhotonNetwork.NickName)) return;
            if (_repairAttempts >= MaxRepairAttemptsPerRoom)
            {
                LogExhaustion();
                return;
            }

            bool steamRunning;
            // If the Steam availability check throws or Steam is not running, the method returns
            // without using an attempt.
            try { steamRunning = Steamworks.SteamAPI.IsSteamRunning(); }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("PlayerNicknameRepairPrerequisite", ex);
                return;
            }
            if (!steamRunning) return;

            // The attempt is counted before the persona is read. An InvalidOperationException
            // undoes the count, while any other exception keeps it, so the 15th failing attempt
            // logs exhaustion.
            _repairAttempts++;
            string personaName;
            try { personaName = Steamworks.SteamFriends.GetPersonaName(); }
            catch (InvalidOperationException ex)
            {
                _repairAttempts--;
                VanillaFixSupport.LogError("PlayerNicknameRepairPrerequisite", ex);
                return;
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("PlayerNicknameRepair", ex);
                if (_repairAttempts >= MaxRepairAttemptsPerRoom) LogExhaustion();
                return;
            }

            try
            {
                // An empty persona still uses up an attempt, so repeated empty reads end in
                // exhaustion for the room.
                if (string.IsNullOrWhiteSpace(personaName))
                {
                    VanillaFixSupport.DiagLimited(
                        "PlayerNicknameRepair-empty-persona",
                        "PlayerNicknameRepair got an empty Steam persona on attempt " +
                        _repairAttempts + "/" + MaxRepairAttemptsPerRoom,
                        3);
                    if (_repairAttempts >= MaxRepairAttemptsPerRoom) LogExhaustion();
                    return;
                }

                // The nickname is set first, then published through NametagStyler, then the local
                // actor's fighters are relabelled.
                PhotonNetwork.NickName = personaName;
                NametagStyler.PublishToPhoton();
                RefreshActorLabels(localPlayer);

                // The result is checked again because the persona may itself clean to the
                // placeholder or to blank.
                if (!NeedsRepair(PhotonNetwork.NickName))
                {
                    Plugin.Log?.LogInfo(
                        "[VANILLA-FIX] PlayerNicknameRepair healed the local actor nickname on attempt " +
                        _repairAttempts + "/" + MaxRepairAttemptsPerRoom);
                }
                else if (string.Equals(
                    GameStateWatcher.CleanPlayerName(personaName),
                    VanillaPlaceholder,
                    StringComparison.Ordinal))
                {
                    // The reserved placeholder may be the real platform value.
                    _repairAttempts = MaxRepairAttemptsPerRoom;
                    // Setting the count to the maximum stops further attempts in this room, and
                    // marking exhaustion as logged suppresses the exhaustion warning in favour of
                    // the one below.
                    _exhaustionLogged = true;
                    Plugin.Log?.LogWarning(
                        "[VANILLA-FIX] PlayerNicknameRepair platform persona equals the reserved vanilla placeholder; preserving the platform value");
                }
                else if (_repairAttempts >= MaxRepairAttemptsPerRoom)
                {
                    LogExhaustion();
                }
            }
            catch (Exception ex)
            {
                VanillaFixSupport.LogError("PlayerNicknameRepair", ex);
                if (_repairAttempts >= MaxRepairAttemptsPerRoom) LogExhaustion();
            }
        }

        private void LogExhaustion()
        {
            // Warns once per room; BeginRoom clears the flag.
            if (_exhaustionLogged) return;
            _exhaustionLogged = true;
            Plugin.Log?.LogWarning(
                "[VANILLA-FIX] PlayerNicknameRepair exhausted " + MaxRepairAttemptsPerRoom +
                " in-room attempt(s); nickname is still unavailable");
        }

        /// <summary>
        /// True for null or whitespace input, or when GameStateWatcher.CleanPlayerName yields blank
        /// or exactly the placeholder under an ordinal comparison.
        /// </summary>
        private static bool NeedsRepair(string nickname)
        {
            if (string.IsNullOrWhiteSpace(nickname)) return true;
            string clean = GameStateWatcher.CleanPlayerName(nickname);
            return string.IsNullOrWhiteSpace(clean) ||
                string.Equals(clean, VanillaPlaceholder, StringComparison.Ordinal);
        }

        private static void RefreshActorLabels(Photon.Realtime.Player player)
        {
            if (player == null) return;
            // This scans every PlayerName in the scene and matches each one to the player by the
            // actor number of its parent PhotonView's owner.
            PlayerName[] nameComponents = UnityEngine.Object.FindObjectsOfType<PlayerName>();
            for (int i = 0; i < nameComponents.Length; i++)
            {
                // Each component gets its own try block, so one failure does not stop the others
                // from being relabelled.
                try
                {
                    PhotonView view = nameComponents[i].GetComponentInParent<PhotonView>();
                    if (view == null || view.Owner == null ||
                        view.Owner.ActorNumber != player.ActorNumber) continue;
                    RefreshLabel(nameComponents[i]);
                }
                catch (Exception ex)
                {
                    VanillaFixSupport.LogError("PlayerNicknameLabelRefresh", ex);
                }
            }
        }

        internal static void RefreshLabel(PlayerName playerName)
        {
            if (playerName == null) return;
            PhotonView view = playerName.GetComponentInParent<PhotonView>();
            // Returns quietly if there is no view, no owner, or no text component found above the
            // label.
            var tmp = TeamColorIdentity.FindTmpInParents(playerName.transform);
            if (view == null || view.Owner == null || tmp == null) return;

            // Offline sessions show no name; online the label follows the
            // nickname of the fighter's PhotonView owner.
            string desired = PhotonNetwork.OfflineMode ? string.Empty : view.Owner.NickName;
            // The text is reached through reflection: a public instance property named text that
            // is writable and of type string; if there is none, nothing is changed.
            PropertyInfo textProperty = tmp.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            if (textProperty == null || !textProperty.CanWrite || textProperty.PropertyType != typeof(string)) return;

            string current = null;
            try { current = textProperty.GetValue(tmp, null) as string; }
            catch { }
            // Writes only when the text differs under an ordinal comparison, and a null nickname
            // is written as an empty string.
            if (!string.Equals(current, desired, StringComparison.Ordinal))
                textProperty.SetValue(tmp, desired ?? string.Empty, null);
        }

    }

    internal sealed class PlayerNicknameLabelRefresher : UnityEngine.MonoBehaviour
    {
        private void OnEnable()
        {
            // This runs on every enable, not only the first, so a label that is re-enabled picks
            // up any nickname change made while it was inactive.
            try { PlayerNicknameRepairDriver.RefreshLabel(GetComponent<PlayerName>()); }
            catch (Exception ex) { VanillaFixSupport.LogError("PlayerNicknameLabelRefresh", ex); }
        }
    }
}
