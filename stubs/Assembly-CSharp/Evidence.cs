// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the projectile, ammo,
// bounce, movement-sync and card-stat types the evidence patches bind, each patched method with
// the exact name and parameters its patch binds, kept out of inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// A spawned bullet's start on every client: the sender's gun hands it its owner; a shot with
// ammo takes a round from the magazine.
public class ProjectileInit : MonoBehaviour
{
    private Gun GunOf(int senderID) => PlayerManager.instance.GetPlayerWithActorID(senderID)?.data.weaponHandler.gun;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Init(int senderID)
    {
        Gun gun = GunOf(senderID);
        if (gun == null) return;
        gun.ApplyPlayerStuff(gameObject);
        if (gun.gunAmmo != null) gun.gunAmmo.currentAmmo--;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Init_noAmmoUse(int senderID)
    {
        GunOf(senderID)?.ApplyPlayerStuff(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Init_SeparateGun(int senderID)
    {
        GunOf(senderID)?.ApplyPlayerStuff(gameObject);
    }
}

public class GunAmmo : MonoBehaviour
{
    public float reloadTime = 2f;
    public float reloadTimeAdd;
    public float reloadTimeMultiplier = 1f;
    public float ammoReg;
    public float freeReloadCounter;

    public float ReloadTime() => (reloadTime + reloadTimeAdd) * reloadTimeMultiplier;

    public Gun gun;
    public int maxAmmo = 3;
    public int currentAmmo = 3;
    public float reloadCounter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadAmmo(bool playSound = true)
    {
        currentAmmo = maxAmmo;
    }
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 localForce;
    public float gravity = 30f;
    public float drag;
    public float dragMinSpeed = 1f;
    public float multiplier = 1f;
    public float simulationSpeed = 1f;
    public bool allowStop;
    public int simulateGravity;

    public Vector3 velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        transform.position += velocity * Time.deltaTime;
    }
}

public class MoveTransformGravity : MonoBehaviour { }

public class BounceEffectRetarget : MonoBehaviour
{
    public MoveTransform move;
    public PhotonView view;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player FindTarget(HitInfo hit) => null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNewVel(Vector2 newVel)
    {
    }
}

public class PlayerSyncPackage
{
    public Vector2 pos;
    public Vector2 vel;
    public Vector2 dir;
    public Vector2 aim;
    public bool jump;
    public bool holdJump;
    public float timeDelta;
}

public class SyncPlayerMovement : MonoBehaviourPun
{
    public List<PlayerSyncPackage> syncPackages = new List<PlayerSyncPackage>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // The owner sends where its fighter is; the others keep each package that arrives.
        if (stream.IsWriting) stream.SendNext(new PlayerSyncPackage { pos = transform.position, timeDelta = Time.deltaTime });
        else syncPackages.Add((PlayerSyncPackage)stream.ReceiveNext());
    }
}

// A card's stats: picked, the card goes to each target fighter's hand.
public class ApplyCardStats : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Pick(int[] actorIDs)
    {
        CardInfo card = GetComponent<CardInfo>();
        foreach (int actor in actorIDs)
        {
            Player p = PlayerManager.instance.GetPlayerWithActorID(actor);
            if (p != null) p.data.currentCards.Add(card.sourceCard ?? card);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OFFLINE_Pick(Player[] players)
    {
        CardInfo card = GetComponent<CardInfo>();
        foreach (Player p in players)
            if (p != null) p.data.currentCards.Add(card.sourceCard ?? card);
    }
}

public partial class HealthHandler
{
    // A hit as it reaches every client: the struck fighter takes the damage from the given player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SendTakeDamage(Vector2 damage, Vector2 position, bool lethal = true, int playerID = -1, DamageSource damageSource = DamageSource.Direct)
    {
        DoDamage(damage, position, Color.white, null, PlayerManager.instance.GetPlayerWithID(playerID), false, lethal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SendTakeForce(Vector2 force)
    {
        forcesTaken++;
    }
}

public partial class Gun
{
    public GunAmmo gunAmmo;
    public Transform shootPosition;
    public GameObject[] projectiles;
    public bool isReloading;
    public bool lockGunToDefault;
    public bool useCharge;
    public int numberOfProjectiles = 1;
    public int bursts;
    public float attackSpeed = 0.3f;
    public float attackSpeedMultiplier = 1f;
    public float usedCooldown = 0.3f;
    public float sinceAttack;
    public float spread;
    public float multiplySpread = 1f;
    public float chargeSpreadTo;
    public float projectileSpeed = 1f;
    public float timeBetweenBullets;
}

public partial class ProjectileHit
{
    public MoveTransform move;
}

public partial class CharacterData
{
    public PlayerVelocity playerVel;
    public Collider2D mainCol;
    public bool isPlaying;

    public float MaxHealth => maxHealth;
}

public partial class PlayerVelocity
{
    public Vector2 position;
    public Vector2 velocity;
    public float mass = 100f;
}

public partial class CharacterStatModifiers
{
    public bool automaticReload = true;
    public bool refreshOnDamage;
    public float secondsToTakeDamageOver;
}

public partial class GeneralInput
{
    public Vector3 direction;
    public Vector3 aimDirection;
}

public partial class Block
{
    public bool delayOtherActions;
    public float sinceBlock;
}

public partial class GM_ArmsRace
{
    public bool isTransitioning;
    public int roundsToWinGame = 5;
}

public partial class PlayerManager
{
    public LayerMask canSeePlayerMask;
    public AnimationCurve playerMoveCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));

    public Player GetPlayerWithActorID(int actorID) => players.Find(p => p != null && p.data.view.OwnerActorNr == actorID);
}

public partial class CardInfo
{
    public enum Rarity
    {
        Common,
        Uncommon,
        Rare
    }

    public CardInfo sourceCard;
    public Rarity rarity;
    public bool allowMultiple = true;
    public CardCategory[] categories = new CardCategory[0];
    public CardCategory[] blacklistedCategories = new CardCategory[0];
}

// A tag that cards share; blacklists name the tags a card may not be drawn with.
public class CardCategory : Object { }

public partial class CardChoice
{
    public CardInfo[] cards = new CardInfo[0];
}

// A point's end as the master sends it to every client, the losing team first (as the team
// hold's master sends it): the winner's team takes the point, a round at pointsToWinRound and the
// game at roundsToWinGame, which ends play.
public partial class GM_ArmsRace
{
    public int pointsToWinRound = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_NextRound(int losingTeamID, int winningTeamID, int p1Points, int p2Points, int p1Rounds, int p2Rounds)
    {
        this.p1Points = p1Points + (winningTeamID == 0 ? 1 : 0);
        this.p2Points = p2Points + (winningTeamID == 1 ? 1 : 0);
        this.p1Rounds = p1Rounds;
        this.p2Rounds = p2Rounds;
        if (this.p1Points >= pointsToWinRound || this.p2Points >= pointsToWinRound)
        {
            if (winningTeamID == 0) this.p1Rounds++;
            else this.p2Rounds++;
            this.p1Points = this.p2Points = 0;
        }
        if (this.p1Rounds >= roundsToWinGame || this.p2Rounds >= roundsToWinGame)
        {
            GameManager.instance.isPlaying = false;
            GameManager.instance.battleOngoing = false;
        }
    }
}

public partial class Block
{
    public bool IsBlocking() => sinceBlock < 0.3f;

    // A block the game starts for the fighter itself, as a card does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryBlockMe()
    {
        RPCA_DoBlock(false, true, BlockTrigger.BlockTriggerType.Default, transform.position, false);
    }
}

public partial class HealthHandler
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        TakeDamage(damage, position, damagingWeapon, damagingPlayer, lethal);
    }
}

// What a fighter holds: its gun sits on the holdable.
public class Holdable : MonoBehaviour { }

public class Holding : MonoBehaviour
{
    public Holdable holdable;
}

public partial class CardInfo
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public partial class CardChoice
{
    // The picker's choice reaches every client: the chosen card (by view id) is given to the
    // picker's fighter, whose stats apply it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoEndPick(int[] cardIDs, int targetCardID, int theInt, int pickId)
    {
        PhotonView card = PhotonNetwork.GetPhotonView(targetCardID);
        Player picker = PlayerManager.instance.GetPlayerWithID(pickId);
        if (card != null && picker != null) card.GetComponent<ApplyCardStats>()?.RPCA_Pick(new[] { picker.data.view.OwnerActorNr });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DonePicking()
    {
        IsPicking = false;
    }
}
