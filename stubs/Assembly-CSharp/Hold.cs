// Stand-in for the game's own assembly (see Game.cs): the point and round transitions, the pick,
// the map and time steps and the score screens the team hold replays or patches, each bound
// method with the exact name and parameters, kept out of inlining.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum PickerType
{
    Team,
    Player
}

public partial class GM_ArmsRace
{
    public bool pickPhase = true;
    public PhotonView view;
    public int playersNeededToStart = 2;

    // A fighter joined: the game starts once enough have.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerJoined(Player player)
    {
        if (PlayerManager.instance.players.Count >= playersNeededToStart) StartGame();
    }

    // Every client in the room is at the same point here, so the sync-up is one frame.
    public IEnumerator WaitForSyncUp()
    {
        yield return null;
    }

    // A point's end: the next map comes in and the fighters play on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator PointTransition(int winningTeamID)
    {
        isTransitioning = true;
        yield return new WaitForSecondsRealtime(1f);
        MapManager.instance.LoadNextLevel(false, false);
        MapManager.instance.CallInNewMapAndMovePlayers(MapManager.instance.currentLevelID);
        PlayerManager.instance.RevivePlayers();
        GameManager.instance.battleOngoing = true;
        isTransitioning = false;
    }

    // A round's end: the killed team picks a card each, then the next map comes in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator RoundTransition(int winningTeamID, int killedTeamID)
    {
        isTransitioning = true;
        yield return new WaitForSecondsRealtime(1f);
        MapManager.instance.LoadNextLevel(false, false);
        if (pickPhase)
            foreach (Player p in PlayerManager.instance.GetPlayersInTeam(killedTeamID))
                yield return CardChoice.instance.DoPick(1, p.PlayerID, PickerType.Player);
        MapManager.instance.CallInNewMapAndMovePlayers(MapManager.instance.currentLevelID);
        PlayerManager.instance.RevivePlayers();
        GameManager.instance.battleOngoing = true;
        isTransitioning = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator GameOverTransition(int winningTeamID)
    {
        GameManager.instance.battleOngoing = false;
        GameManager.instance.isPlaying = false;
        yield break;
    }
}

public partial class PlayerManager
{
    public void SetPlayersVisible(bool visible)
    {
        foreach (Player p in players) p.gameObject.SetActive(visible);
    }

    public void RevivePlayers() => ResetCharacters();

    // The number of teams with a living fighter.
    public int TeamsAlive()
    {
        var teams = new HashSet<int>();
        foreach (Player p in players) if (!p.data.dead) teams.Add(p.TeamID);
        return teams.Count;
    }

    // The team of the first living fighter, -1 when all are dead.
    public int GetLastTeamAlive()
    {
        foreach (Player p in players) if (!p.data.dead) return p.TeamID;
        return -1;
    }
}

public partial class MapManager
{
    public static MapManager instance;
    // Maps loaded so far; the next level is the one after the current.
    public int levelsLoaded;

    private void Awake() => instance = this;

    public void LoadNextLevel(bool callInNow = false, bool forceLoad = false)
    {
        levelsLoaded++;
        if (callInNow) CallInNewMapAndMovePlayers(levelsLoaded);
    }

    public void CallInNewMapAndMovePlayers(int mapID) => RPCA_CallInNewMapAndMovePlayers(mapID);
}

public partial class TimeHandler
{
    public float slowTimeScale = 0.25f;

    public void DoSpeedUp() => timeScale = baseTimeScale;

    public void DoSlowDown() => timeScale = slowTimeScale;
}

public partial class CardChoice
{
    private readonly System.Random rng = new System.Random();

    // A pick: the picker's offer is dealt and the pick stays open until the picker chooses.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoPick(int picksToSet, int picketIDToSet, PickerType pickerType = PickerType.Team)
    {
        StartPick(picksToSet, picketIDToSet);
        yield return ReplaceCards(null, true);
        while (IsPicking) yield return null;
    }

    public GameObject GetRandomCard() => cards.Length == 0 ? null : cards[rng.Next(cards.Length)].gameObject;
}

// The score screen after a point or a round.
public class PointVisualizer : MonoBehaviour
{
    public static PointVisualizer instance;
    public string shown;

    private void Awake() => instance = this;

    public IEnumerator DoSequence(int p1Points, int p2Points, bool p1Won)
    {
        shown = p1Points + "-" + p2Points;
        yield return new WaitForSecondsRealtime(1f);
    }

    public IEnumerator DoWinSequence(int p1Points, int p2Points, int p1Rounds, int p2Rounds, bool p1Won)
    {
        shown = p1Rounds + "-" + p2Rounds + " (" + p1Points + "-" + p2Points + ")";
        yield return new WaitForSecondsRealtime(1f);
    }
}

public class UIHandler : MonoBehaviour
{
    public static UIHandler instance;
    public string roundCounter;

    private void Awake() => instance = this;

    public void ShowRoundCounterSmall(int p1Rounds, int p2Rounds, int p1Points, int p2Points)
    {
        roundCounter = p1Rounds + "-" + p2Rounds + " " + p1Points + "-" + p2Points;
    }
}

public partial class PlayerManager
{
    // A fighter joins the roster once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterPlayer(Player player)
    {
        if (!players.Contains(player)) players.Add(player);
    }
}
