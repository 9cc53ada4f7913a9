// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the poison effect, its
// damage over time and the hit, death and revive methods the poison patches bind.
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class HitInfo
{
    public Transform transform;
    public Vector2 point;
    public Vector2 normal;
}

public partial class HealthHandler
{
    public enum DamageSource
    {
        Direct,
        Reflection,
        OutOfBounds
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool isFullRevive = true)
    {
        data.dead = false;
        data.health = data.maxHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection)
    {
        data.dead = true;
    }

    // A Phoenix death: the fighter is revived on the spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix(Vector2 deathDirection)
    {
        Revive(false);
    }
}

public partial class ProjectileHit
{
    // The shooter's side decides the hit and sends it to every client.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInfo hit, bool forceCall = false)
    {
        PhotonView struck = hit.transform != null ? hit.transform.GetComponent<PhotonView>() : null;
        int viewId = struck != null ? struck.ViewID : -1;
        PhotonView own = GetComponent<PhotonView>();
        if (own != null) own.RPC("RPCA_DoHit", RpcTarget.All, hit.point, hit.normal, Vector2.zero, viewId, -1, false);
        else RPCA_DoHit(hit.point, hit.normal, Vector2.zero, viewId);
    }
}

// A poison bullet's effect: the struck fighter takes the bullet's damage over time.
public class RayHitPoison : MonoBehaviour
{
    public float time = 2f;
    public float interval = 0.5f;
    public Color color = Color.green;
    public object soundEventDamageOverTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoHitEffect(HitInfo hit)
    {
        DamageOverTime dot = hit.transform != null ? hit.transform.GetComponent<DamageOverTime>() : null;
        ProjectileHit bullet = GetComponentInParent<ProjectileHit>();
        if (dot == null || bullet == null) return;
        int effects = bullet.GetComponentsInChildren<RayHitPoison>(false).Length;
        dot.TakeDamageOverTime(new Vector2(bullet.damage / effects, 0f), hit.point, time, interval, color, soundEventDamageOverTime, bullet.gameObject, bullet.ownPlayer);
    }
}

// Damage spread over time: equal slices, one each interval, onto the fighter's health.
public class DamageOverTime : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamageOverTime(Vector2 damage, Vector2 position, float time, float interval, Color color, object soundDamageOverTime, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, HealthHandler.DamageSource damageSource = HealthHandler.DamageSource.Direct)
    {
        StartCoroutine(Ticks(damage, position, time, interval, color, damagingWeapon, damagingPlayer, lethal));
    }

    private IEnumerator Ticks(Vector2 damage, Vector2 position, float time, float interval, Color color, GameObject weapon, Player player, bool lethal)
    {
        HealthHandler health = GetComponent<HealthHandler>();
        int ticks = Mathf.RoundToInt(time / interval);
        for (int i = 0; i < ticks; i++)
        {
            health.DoDamage((1f / ticks) * damage, position, color, weapon, player, false, lethal);
            yield return new WaitForSeconds(interval);
        }
    }
}
