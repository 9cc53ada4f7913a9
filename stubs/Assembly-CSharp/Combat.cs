// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the projectile effect
// components the combat record looks for on a bullet, the game's time handler, and the few
// player, stat and manager members only the combat record calls.
using System.Runtime.CompilerServices;
using UnityEngine;

// Effects a bullet can carry; the record only asks whether one is present.
public class Homing : MonoBehaviour { public float amount; }
public class RemoteControl : MonoBehaviour { }
public class DodgeGround : MonoBehaviour { }
public class TracerTarget : MonoBehaviour { }
public class Zop : MonoBehaviour { }
public class BulletPoint : MonoBehaviour { }
public class Cos : MonoBehaviour { }
public class RayHitDrill : MonoBehaviour { }
public class Accelerate : MonoBehaviour { }

// The game's time: the scale slow-motion effects set, and the frame's scaled delta.
public partial class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    public static float timeScale = 1f;
    public static float deltaTime => Time.deltaTime * timeScale;
    public float baseTimeScale = 1f;

    private void Awake() => instance = this;
}

public partial class PlayerVelocity
{
    public bool simulated = true;
}

public partial class CharacterStatModifiers
{
    // Dealing damage with refresh on damage fills the dealer's magazine.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealtDamage(Vector2 damage, bool selfDamage, Player damagedPlayer = null)
    {
        if (!refreshOnDamage || selfDamage) return;
        CharacterData data = GetComponent<CharacterData>();
        Gun gun = data != null && data.weaponHandler != null ? data.weaponHandler.gun : null;
        GunAmmo ammo = gun != null ? gun.GetComponentInChildren<GunAmmo>() : null;
        if (ammo != null) ammo.ReloadAmmo(false);
    }
}

public partial class PlayerManager
{
    // The nearest living player to a point; with needVision, only one the point can see.
    public Player GetClosestPlayer(Vector2 refPos, bool needVision = false)
    {
        Player best = null;
        float bestD = float.MaxValue;
        foreach (Player p in players)
        {
            if (p == null || p.data == null || p.data.dead) continue;
            Vector2 d = (Vector2)p.transform.position - refPos;
            float n = d.magnitude;
            if (n >= bestD) continue;
            if (needVision && n > 0f && Physics2D.RaycastNonAlloc(refPos, d / n, new RaycastHit2D[1], n, canSeePlayerMask) > 0) continue;
            best = p;
            bestD = n;
        }
        return best;
    }
}
