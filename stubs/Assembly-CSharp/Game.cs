// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the global-namespace
// classes the mod uses, each patched method with the exact name and parameters its patch binds,
// kept out of inlining, doing the plainest thing its name says to the stand-in's own state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// The singletons below take their instance in Awake, as the game's do.
public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying;

    private void Awake() => instance = this;
}

public partial class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;

    // The game mode's own view carries its round RPCs, such as the team hold's RPCA_NextRound.
    private void Awake()
    {
        instance = this;
        view = GetComponent<PhotonView>() ?? gameObject.AddComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        GameManager.instance.isPlaying = true;
    }
}

public partial class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;

    public Player[] GetPlayersInTeam(int teamID) => players.FindAll(p => p.TeamID == teamID).ToArray();

    // Every fighter back to full health for the next game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetCharacters()
    {
        foreach (Player p in players)
        {
            p.data.dead = false;
            p.data.health = p.data.maxHealth;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInputActive(bool inputActive)
    {
        foreach (Player p in players) p.data.playerActions.Enabled = inputActive;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerSkin GetColorFromTeam(int teamID) => PlayerSkinBank.GetPlayerSkinColors(GetPlayersInTeam(teamID)[0].PlayerID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player GetFirstPlayerInTeam(int teamID) => GetPlayersInTeam(teamID)[0];
}

public class PlayerSkin
{
    public int index;
    public Color color;
}

// The four team skins: orange, blue, red, green.
public class PlayerSkinBank : MonoBehaviour
{
    public static PlayerSkinBank instance;
    private static readonly PlayerSkin[] skins =
    {
        new PlayerSkin { index = 0, color = new Color(0.95f, 0.45f, 0.2f) },
        new PlayerSkin { index = 1, color = new Color(0.2f, 0.5f, 0.95f) },
        new PlayerSkin { index = 2, color = new Color(0.9f, 0.2f, 0.2f) },
        new PlayerSkin { index = 3, color = new Color(0.3f, 0.8f, 0.3f) }
    };

    private void Awake() => instance = this;

    public static PlayerSkin GetPlayerSkinColors(int team) => skins[team];
}

// A fighter: Player, CharacterData, HealthHandler, Block and PhotonView sit on one object, the
// gun on a child, as whoever builds the fighter puts them.
public partial class Player : MonoBehaviour
{
    public const string VAR_PLAYERID = "p_id";
    public const string VAR_TEAMID = "t_id";
    public CharacterData data;
    public int m_playerID;
    public int m_teamID;

    public int PlayerID => m_playerID;
    public int TeamID => m_teamID;

    // A remote body takes the ids its owner published; then the fighter joins the roster.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (!data.view.IsMine)
        {
            ExitGames.Client.Photon.Hashtable props = data.view.Owner.CustomProperties;
            if (props[VAR_PLAYERID] is int id) m_playerID = id;
            if (props[VAR_TEAMID] is int team) m_teamID = team;
        }
        PlayerManager.instance.RegisterPlayer(this);
    }
}

public class PlayerActions
{
    public bool Enabled { get; set; } = true;
}

public partial class CharacterData : MonoBehaviour
{
    public Player player;
    public PhotonView view;
    public Block block;
    public HealthHandler healthHandler;
    public CharacterStatModifiers stats;
    public WeaponHandler weaponHandler;
    public PlayerActions playerActions = new PlayerActions();
    public GeneralInput input;
    public float maxHealth = 100f;
    public float health = 100f;
    public bool dead;
    public bool isStunned;
}

public partial class CharacterStatModifiers : MonoBehaviour { }

public class PlayerCollision : MonoBehaviour { }

public partial class PlayerVelocity : MonoBehaviour { }

// RPCs that cards register by name on the player.
public class ChildRPC : MonoBehaviour
{
    public Dictionary<string, Action> childRPCs = new Dictionary<string, Action>();
}

public partial class HealthHandler : MonoBehaviour
{
    public CharacterData data;
    public int forcesTaken;

    private void Awake() => data = GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
    {
        DoDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, false, lethal, ignoreBlock);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        data.health -= damage.magnitude;
        if (data.health <= 0f && lethal) data.dead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float healAmount)
    {
        data.health = Math.Min(data.maxHealth, data.health + healAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SendForceOverTime(Vector2 force, float time)
    {
        forcesTaken++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SendForceTowardsPointOverTime(float force, Vector3 point, float time)
    {
        forcesTaken++;
    }
}

public partial class Block : MonoBehaviour
{
    public float counter;
    public float cooldown = 4f;
    public int blocksMade;
    // Cards add to what a block does.
    public Action<BlockTrigger.BlockTriggerType> BlockAction;

    public float Cooldown() => cooldown;

    private void Update() => counter += Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryBlock()
    {
        if (counter < Cooldown()) return;
        RPCA_DoBlock(true, false, BlockTrigger.BlockTriggerType.Default, transform.position, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, Vector3 useBlockPos, bool onlyBlockEffects)
    {
        if (!dontSetCD) counter = 0f;
        BlockAction?.Invoke(triggerType);
    }

    // A bullet met the shield.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoBlock(GameObject projectile, Vector3 forward, Vector3 hitPos)
    {
        blocksMade++;
    }
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
}

public partial class Gun : MonoBehaviour
{
    public Player player;
    public bool dontAllowAutoFire;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetStats()
    {
    }

    private static int bulletsSpawned;

    // One bullet, spawned at the gun on every client; its init RPC hands it its owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMul = 1f, bool useAmmo = true)
    {
        // Each call spawns exactly one bullet and returns true, ignoring charge, forceAttack,
        // damageM and recoilMul and never reading the cooldown, ammo, projectile-count or burst
        // fields. The game's gun, by contrast, refuses an attack while its cooldown runs and fires
        // numberOfProjectiles per shot over its bursts.
        SpawnBullet().RPC(useAmmo ? "RPCA_Init" : "RPCA_Init_noAmmoUse", RpcTarget.All, player.data.view.OwnerActorNr);
        return true;
    }

    // The bullet as the network spawns it, a view of the shooter's client.
    public PhotonView SpawnBullet()
    {
        var bullet = new GameObject("Bullet");
        bullet.transform.position = transform.position;
        PhotonView view = bullet.AddComponent<PhotonView>();
        view.Owner = player.data.view.Owner;
        // The id is 100000 per owner actor plus a count that every gun shares and that rises
        // before use, so actor 2's first bullet after two earlier ones is 200003, and offline
        // actor 0 counts as actor 1. PUN's own network instantiate instead allocates ids at 1000
        // per actor and creates the object on every client.
        view.ViewID = 100000 * Math.Max(1, view.OwnerActorNr) + ++bulletsSpawned;
        bullet.AddComponent<ProjectileInit>();
        bullet.AddComponent<ProjectileHit>().move = bullet.AddComponent<MoveTransform>();
        return view;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPlayerStuff(GameObject obj)
    {
        obj.GetComponent<ProjectileHit>().ownPlayer = player;
    }
}

public partial class ProjectileHit : MonoBehaviour
{
    public Player ownPlayer;
    public float damage = 55f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    // The bullet lands: a struck fighter takes its damage unless the shot was blocked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false)
    {
        PhotonView hit = viewID == -1 ? null : PhotonNetwork.GetPhotonView(viewID);
        if (hit != null && !wasBlocked)
            hit.GetComponent<HealthHandler>().TakeDamage(new Vector2(damage, 0f), hitPoint, gameObject, ownPlayer);
        if (hit != null)
            foreach (RayHitPoison effect in GetComponentsInChildren<RayHitPoison>(false))
                effect.DoHitEffect(new HitInfo { transform = hit.transform, point = hitPoint, normal = hitNormal });
        Destroy(gameObject);
    }
}

public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;
}

public class Explosion : MonoBehaviour
{
    public float damage = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoExplosionEffects(Collider2D hitCol, float rangeMultiplier, float distance)
    {
        hitCol.GetComponentInParent<CharacterData>().healthHandler.TakeDamage(new Vector2(damage * rangeMultiplier, 0f), Vector2.zero);
    }
}

public class Explosion_Overpower : MonoBehaviour
{
    public float damage = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitPlayer(CharacterData data)
    {
        data.healthHandler.TakeDamage(new Vector2(damage, 0f), Vector2.zero, gameObject, GetComponent<SpawnedAttack>().spawner.data.player);
    }
}

// A saw cuts the first fighter in its reach, going down the roster.
public class Saw : MonoBehaviour
{
    public float range = 3f;
    public Player owner;
    public Player target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        target = null;
        foreach (Player p in PlayerManager.instance.players)
        {
            if (p == owner || Vector3.Distance(p.transform.position, transform.position) >= range * transform.localScale.x) continue;
            target = p;
            break;
        }
    }
}

// Draws its range with a ring.
public class LineEffect : MonoBehaviour
{
    public enum LineType
    {
        Line,
        UI
    }

    public LineType lineType;
    public bool playOnAwake;
    public bool loop;
    public AnimationCurve radiusOverTime;
    public float radius;
}

public class PlayerInRangeTrigger : MonoBehaviour
{
    public float range;
    public Player ownPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ownPlayer = GetComponentInParent<Player>();
    }
}

public class StunPlayer : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Go()
    {
        GetComponentInParent<Player>().data.isStunned = true;
    }
}

// The card offer: each deal replaces the spawned cards with a new set, one a frame.
public partial class CardChoice : MonoBehaviour
{
    public List<GameObject> spawnedCards = new List<GameObject>();
    public int picks = 1;
    public int pickrID = -1;
    public bool isPlaying;
    public int cardsPerOffer = 5;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ReplaceCards(GameObject pickerObj = null, bool clear = false)
    {
        isPlaying = true;
        if (clear)
        {
            foreach (GameObject card in spawnedCards) Destroy(card);
            spawnedCards.Clear();
        }
        for (int i = 0; i < cardsPerOffer; i++)
        {
            spawnedCards.Add(new GameObject("Card " + i));
            yield return null;
        }
        isPlaying = false;
    }
}

public class PlayerName : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class EscapeMenuHandler : MonoBehaviour
{
    public static bool isEscMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleEsc()
    {
        isEscMenu = !isEscMenu;
    }
}

// The game's main menu; the mod adds its own entry under it.
public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;

    private void Awake() => instance = this;

    public void Close() => gameObject.SetActive(false);
}

public class MenuControllerHandler : MonoBehaviour
{
    public int updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        updates++;
    }
}

public class RayHitBulletSound : MonoBehaviour
{
    public GameObject hitSound;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoHitEffect()
    {
        hitSound.SetActive(true);
    }
}

// Bounces its bullet back from the side edges of the play area.
public partial class ScreenEdgeBounce : MonoBehaviour
{
    public ProjectileHit projHit;
    public float edge = 30f;
    public int bounces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Math.Abs(projHit.transform.position.x) > edge) DoHit();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoHit()
    {
        bounces++;
        projHit.transform.position.x = -projHit.transform.position.x;
    }
}

public class DynamicParticles : MonoBehaviour
{
    public static DynamicParticles instance;
    public int played;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayBulletHit(float damage, Transform spawnerTransform)
    {
        played++;
    }
}

public class ObjectPool
{
    public readonly List<GameObject> pooled = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ObjectPool(GameObject prefab, int initSpawn, Transform parent)
    {
        for (int i = 0; i < initSpawn; i++) pooled.Add(new GameObject(prefab.name));
    }
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType
    {
        Default,
        ShieldCharge,
        Echo
    }

    // What the block fires; the game wires it up in the editor, here whoever builds the block does.
    public Action<BlockTriggerType> blockEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoBlock(BlockTriggerType triggerType)
    {
        blockEvent(triggerType);
    }
}

public partial class GeneralInput : MonoBehaviour
{
    public enum InputType
    {
        Keyboard,
        Controller
    }

    public InputType inputType;
}

// A localized label: while enabled it writes its reference's text for the current language.
public class UILocalizedString : MonoBehaviour
{
    public object m_text;
    public string reference;

    public void SetReference(string newReference)
    {
        reference = newReference;
        m_text?.GetType().GetProperty("text")?.SetValue(m_text, newReference);
    }

    private void OnEnable() => SetReference(reference);
}

// One seat of the character select screen: its join prompt until a player takes it, then its
// ready prompt.
public class CharacterSelectionInstance : MonoBehaviour
{
    public Player currentPlayer;
    public GameObject joinObj;
    public GameObject getReadyObj;
    public bool isReady;
    public string m_localizedReady = "READY";
    public string m_localizedReadySpace = "PRESS SPACE TO READY";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        joinObj?.SetActive(currentPlayer == null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetMenu()
    {
        currentPlayer = null;
        isReady = false;
        joinObj?.SetActive(true);
        getReadyObj?.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPicking(Player pickingPlayer)
    {
        currentPlayer = pickingPlayer;
        joinObj?.SetActive(false);
        getReadyObj?.SetActive(true);
        getReadyObj?.GetComponentInChildren<UILocalizedString>(true)?.SetReference(m_localizedReadySpace);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadyUp()
    {
        isReady = !isReady;
        getReadyObj?.GetComponentInChildren<UILocalizedString>(true)?.SetReference(isReady ? m_localizedReady : m_localizedReadySpace);
    }
}
