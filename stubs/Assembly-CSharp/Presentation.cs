// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the card-pick screen,
// the crown, spawns, skins and pop-ups as the competitive-room presentation uses them; each
// patched method keeps the exact name and parameters its patch binds, out of inlining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    public bool IsLocal => data.view.IsMine;

    // A new game: no cards, full health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FullReset()
    {
        data.currentCards.Clear();
        data.dead = false;
        data.health = data.maxHealth;
    }
}

public partial class CardInfo : MonoBehaviour
{
    public string cardName;
}

public partial class CharacterData
{
    public List<CardInfo> currentCards = new List<CardInfo>();
    // Where the leader's crown sits above the body.
    public Transform crownPos;

    public Vector3 GetCrownPos() => crownPos.position;
}

public partial class PlayerManager
{
    public Player GetPlayerWithID(int playerID) => players.Find(p => p != null && p.PlayerID == playerID);
}

public partial class GM_ArmsRace
{
    public int p1Points;
    public int p2Points;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoStartGame()
    {
        p1Points = p2Points = p1Rounds = p2Rounds = 0;
        StartGame();
        yield break;
    }
}

public partial class CardChoice
{
    public static CardChoice instance;
    public bool IsPicking;

    private void Awake() => instance = this;

    // A pick opens for the picker with the given number of picks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPick(int picksToSet, int pickerIDToSet)
    {
        picks = picksToSet;
        pickrID = pickerIDToSet;
        IsPicking = true;
    }
}

// The popup shows the picker's body (its skin) while the cards are offered, coloured by the
// picker's place in the roster.
public partial class CardChoiceVisuals
{
    private GameObject currentSkin;
    public int shownPicker = -1;
    public int currentSelected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(int pickerID, bool animateIn = false)
    {
        shownPicker = pickerID;
        if (currentSkin != null) Destroy(currentSkin);
        currentSkin = new GameObject("Skin " + pickerID);
        currentSkin.transform.parent = transform;
        currentSkin.AddComponent<ParticleSystem>();
        var body = new GameObject("Body");
        body.transform.parent = currentSkin.transform;
        body.AddComponent<SpriteRenderer>().color = PlayerSkinBank.GetPlayerSkinColors(pickerID).color;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        shownPicker = -1;
        if (currentSkin != null) Destroy(currentSkin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SetCurrentSelected(int toSet)
    {
        currentSelected = toSet;
    }
}

public class CurveAnimation : MonoBehaviour
{
    public int playedIn;

    public void PlayIn() => playedIn++;
}

// The crown (its first child) over the leader: the team ahead on rounds, then on points; the
// handler sits over the first fighter of that team.
public class GameCrownHandler : MonoBehaviour
{
    public GM_ArmsRace gm;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        int team = gm.p1Rounds != gm.p2Rounds ? (gm.p1Rounds > gm.p2Rounds ? 0 : 1) : gm.p1Points != gm.p2Points ? (gm.p1Points > gm.p2Points ? 0 : 1) : -1;
        GameObject crown = transform.GetChild(0).gameObject;
        Player leader = team < 0 ? null : PlayerManager.instance.players.Find(p => p.TeamID == team);
        crown.SetActive(leader != null);
        if (leader != null) transform.position = leader.data.GetCrownPos();
    }
}

public class AbyssalCountdown : MonoBehaviour
{
    public bool active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Activate()
    {
        active = true;
    }
}

public class PopUpHandler : MonoBehaviour
{
    public enum YesNo
    {
        Yes,
        No
    }

    public Action<YesNo> pending;

    // Shows the yes/no prompt; the answer comes from the player's button.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPicking(Player player, Action<YesNo> functionToCall)
    {
        pending = functionToCall;
    }
}

public class SpawnPoint : MonoBehaviour
{
    public Vector3 localStartPos;
}

public partial class MapManager : MonoBehaviour
{
    public SpawnPoint[] spawnPoints = new SpawnPoint[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SpawnPoint[] GetSpawnPoints() => (SpawnPoint[])spawnPoints.Clone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator UnloadAfterSeconds(float seconds)
    {
        yield return new WaitForSeconds(seconds);
    }
}

// Colours a fighter's body in its team skin: Init bakes the body sprite once.
public class PlayerSkinHandler : MonoBehaviour
{
    private CharacterData data;
    private bool inited;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init()
    {
        if (inited) return;
        inited = true;
        data = GetComponentInParent<CharacterData>();
        var body = new GameObject("Body");
        body.transform.parent = transform;
        body.AddComponent<SpriteRenderer>().color = PlayerSkinBank.GetPlayerSkinColors(data.player.PlayerID).color;
    }
}
