/*
 * Reflection helpers that scan a component's delegate fields and ChildRPC dictionaries and drop
 * invocation entries whose Unity target has been destroyed, plus a helper that copies a Block's
 * cooldown into its counter. They are used by a prefix on Block.RPCA_DoBlock, which scrubs the
 * block, gun and health handler. They are also used by a sweep over every player, shared by the
 * GM_ArmsRace.StartGame postfix and a one-frame-delayed ResetCharacters postfix. The two FieldInfo
 * lookups for Block are resolved lazily once, and delegate-field lists are cached per component
 * type.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompetitiveRounds
{
    // Cards subscribe delegates to player components; a card destroyed before it
    // unsubscribes leaves a delegate whose target is a destroyed object. These helpers
    // remove such entries and reset block counters.
    internal static class BlockReflect
    {
        /// <summary>
        /// Block's counter and cooldown fields, looked up once by Resolve; either stays null if it
        /// is not found.
        /// </summary>
        static FieldInfo _fCounter;
        static FieldInfo _fCooldown;
        static bool _resolved;

        /// <summary>
        /// _resolved is set even when the lookup throws, so a failed lookup is not retried and
        /// ForceReady then writes nothing.
        /// </summary>
        static void Resolve()
        {
            if (_resolved) return;
            try
            {
                Type t = typeof(Block);
                BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                _fCounter = t.GetField("counter", f);
                _fCooldown = t.GetField("cooldown", f);
            }
            catch { }
            _resolved = true;
        }

        // per-type cache: component type -> its delegate-typed fields, walking the base
        // chain up to MonoBehaviour.
        static readonly Dictionary<Type, FieldInfo[]> _delFieldCache = new Dictionary<Type, FieldInfo[]>();

        // remove field-stored delegate entries whose target is destroyed.
        public static int ScrubDeadDelegateFields(Component c)
        {
            // The return value counts removed invocation entries, not fields; one field can
            // contribute several.
            if (c == null) return 0;
            int removed = 0;
            try
            {
                Type t = c.GetType();
                FieldInfo[] delFields;
                if (!_delFieldCache.TryGetValue(t, out delFields))
                {
                    List<FieldInfo> acc = new List<FieldInfo>();
                    // DeclaredOnly plus the manual walk up BaseType is needed because GetFields
                    // without it does not return private fields declared on base classes.
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    // The walk stops at MonoBehaviour, Behaviour or object, so fields declared on
                    // those are never scanned.
                    for (Type cur = t; cur != null && cur != typeof(MonoBehaviour) && cur != typeof(Behaviour) && cur != typeof(object); cur = cur.BaseType)
                    {
                        foreach (FieldInfo fi in cur.GetFields(flags))
                        {
                            if (typeof(Delegate).IsAssignableFrom(fi.FieldType)) acc.Add(fi);
                        }
                    }
                    delFields = acc.ToArray();
                    // The cache key is the runtime type, so each subclass gets its own list, built
                    // on its first scrub.
                    _delFieldCache[t] = delFields;
                }
                foreach (FieldInfo fi in delFields)
                {
                    Delegate d = fi.GetValue(c) as Delegate;
                    if (d == null) continue;
                    // The surviving entries are recombined in their original order;
                    // Delegate.Combine(null, x) returns x. For example, [A alive, B destroyed, C
                    // alive] becomes A+C with dropped = 1.
                    Delegate[] invList = d.GetInvocationList();
                    Delegate alive = null;
                    int dropped = 0;
                    foreach (Delegate single in invList)
                    {
                        object tgt = single.Target;
                        // A destroyed Unity object still exists as a reference but equals null
                        // under Unity's overload. Targets of static methods are null and fail the
                        // pattern match, so those entries are kept.
                        if (tgt is UnityEngine.Object uo && uo == null) // Unity overload: dead under destroy
                        {
                            dropped++;
                            continue;
                        }
                        alive = Delegate.Combine(alive, single);
                    }
                    // The field is written only when something was dropped; if every entry was
                    // dead, alive is null and the field is cleared.
                    if (dropped > 0)
                    {
                        fi.SetValue(c, alive);
                        removed += dropped;
                    }
                }
            }
            catch { /* pure diag; never throw from monitor */ }
            // If an exception stops the scan, only entries already written back are counted.
            return removed;
        }

        // ChildRPC keeps its handlers in dictionaries; any key whose delegate has only
        // destroyed targets gets removed.
        public static int ScrubChildRpcDictionaries(Component rpc)
        {
            // Every instance field of the component's runtime type is tried as a dictionary;
            // non-dictionary fields and non-delegate values are skipped.
            if (rpc == null) return 0;
            int removed = 0;
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (FieldInfo fi in rpc.GetType().GetFields(flags))
                {
                    System.Collections.IDictionary dict = fi.GetValue(rpc) as System.Collections.IDictionary;
                    if (dict == null || dict.Count == 0) continue;
                    System.Collections.Generic.List<object> stale = null;
                    foreach (System.Collections.DictionaryEntry e in dict)
                    {
                        Delegate d = e.Value as Delegate;
                        if (d == null) continue;
                        bool anyAlive = false;
                        bool anyDead = false;
                        foreach (Delegate single in d.GetInvocationList())
                        {
                            object tgt = single.Target;
                            if (tgt is UnityEngine.Object uo && uo == null) anyDead = true;
                            else anyAlive = true;
                        }
                        // A key is removed only when all its targets are dead. A mix such as
                        // [dead, alive] stays whole, unlike the field scrub, which trims single
                        // entries.
                        if (anyDead && !anyAlive)
                        {
                            if (stale == null) stale = new System.Collections.Generic.List<object>();
                            stale.Add(e.Key);
                        }
                    }
                    // Keys are removed after enumeration finishes, because changing a dictionary
                    // while enumerating it throws.
                    if (stale != null)
                    {
                        foreach (object key in stale)
                        {
                            dict.Remove(key);
                            removed++;
                            Plugin.Log.LogWarning("[BLOCK-RESET] removed stale ChildRPC key '" + key + "' (dead card handler — aborted OnDestroy)");
                        }
                    }
                }
            }
            catch { }
            return removed;
        }

        /// <summary>
        /// This sums the removals across the player's data, block, health handler, stats, gun,
        /// collision, velocity and ChildRPC components; a null component contributes 0 through the
        /// guard in each scrub.
        /// </summary>
        public static int ScrubPlayerDelegates(Player p)
        {
            int removed = 0;
            try
            {
                if (p == null || p.data == null) return 0;
                removed += ScrubDeadDelegateFields(p.data);
                removed += ScrubDeadDelegateFields(p.data.block);
                removed += ScrubDeadDelegateFields(p.data.healthHandler);
                removed += ScrubDeadDelegateFields(p.data.stats);
                if (p.data.weaponHandler != null) removed += ScrubDeadDelegateFields(p.data.weaponHandler.gun);
                removed += ScrubDeadDelegateFields(p.GetComponent<PlayerCollision>());
                removed += ScrubDeadDelegateFields(p.GetComponent<PlayerVelocity>());
                // ChildRPC may sit on a child object rather than on the player root.
                Component childRPC = p.GetComponentInChildren<ChildRPC>(true)
                    ?? p.GetComponentInParent<ChildRPC>();
                // The search covers children, including inactive ones, and falls back to parents.
                removed += ScrubChildRpcDictionaries(childRPC);
            }
            catch { }
            return removed;
        }

        // Write block.counter = cooldown via reflection so the block reads as ready.
        public static void ForceReady(Block b)
        {
            // Nothing is written if either field was not resolved. Any exception, such as cooldown
            // not being a float, is swallowed.
            if (b == null) return;
            Resolve();
            try
            {
                if (_fCounter != null && _fCooldown != null)
                {
                    float cd = (float)_fCooldown.GetValue(b);
                    // The raw cooldown field is copied into counter; TryBlock readiness elsewhere
                    // compares counter with Cooldown().
                    _fCounter.SetValue(b, cd);
                }
            }
            catch { }
        }
    }

    // PREFIX on Block.RPCA_DoBlock: removes dead delegate entries from the block and
    // its sibling weapon/health components before the block fires.
    [HarmonyLib.HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal class BlockRpcaDoBlockZombieScrubPatch
    {
        static void Prefix(Block __instance)
        {
            // The block itself is scrubbed outside the try, because ScrubDeadDelegateFields
            // catches its own errors.
            int removed = BlockReflect.ScrubDeadDelegateFields(__instance);
            try
            {
                // The gun and health handler are reached through the CharacterData on the block's
                // own GameObject; if it is absent, only the block is scrubbed.
                CharacterData cd = __instance.GetComponent<CharacterData>();
                if (cd != null)
                {
                    if (cd.weaponHandler != null)
                        removed += BlockReflect.ScrubDeadDelegateFields(cd.weaponHandler.gun);
                    removed += BlockReflect.ScrubDeadDelegateFields(cd.healthHandler);
                }
            }
            catch { }
            if (removed > 0) Plugin.Log.LogWarning("[BLOCK-DBG] ZOMBIE-SCRUB removed " + removed + " dead delegate entry(ies) at block time (an earlier card OnDestroy aborted mid-teardown)");
        }
    }

    // GM_ArmsRace.StartGame POSTFIX: scrubs every player and, in a competitive room,
    // forces every Block ready.
    [HarmonyLib.HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
    internal class GMArmsRaceStartGameBlockResetPatch
    {
        /// <summary>
        /// The source string only labels the log line. Players are scrubbed in any room, but blocks
        /// are forced ready only when CompetitiveRoomDetect reports a competitive room.
        /// </summary>
        internal static void RunSweep(string source)
        {
            try
            {
                int removed = 0;
                int players = 0;
                PlayerManager pm = PlayerManager.instance;
                if (pm != null && pm.players != null)
                {
                    foreach (Player p in pm.players)
                    {
                        if (p == null) continue;
                        removed += BlockReflect.ScrubPlayerDelegates(p);
                        players++;
                    }
                }
                // Counter force limited to competitive rooms.
                bool onCompRoom = CompetitiveRoomDetect.IsCompetitiveRoom();
                if (onCompRoom)
                {
                    // FindObjectsOfType returns only active objects, so blocks on inactive objects
                    // are not touched.
                    Block[] blocks = UnityEngine.Object.FindObjectsOfType<Block>();
                    if (blocks != null)
                    {
                        foreach (var b in blocks)
                        {
                            if (b == null) continue;
                            BlockReflect.ForceReady(b);
                        }
                    }
                }
                // players counts only the non-null entries that were scrubbed.
                Plugin.Log.LogInfo("[BLOCK-RESET] " + source + ": scrubbed " + removed +
                    " zombie delegate entry(ies) across " + players + " player(s) (competitive=" + onCompRoom + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[BLOCK-RESET] error: " + e.Message);
            }
        }

        static void Postfix()
        {
            RunSweep("StartGame v2");
        }
    }

    // ResetCharacters POSTFIX (rematch path): the sweep runs one frame later, after the
    // destroyed characters are gone; falls back to an immediate sweep when the coroutine
    // cannot be started.
    [HarmonyLib.HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.ResetCharacters))]
    internal class PlayerManagerResetCharactersBlockResetPatch
    {
        private static void Postfix()
        {
            // If starting the coroutine throws, for example when Plugin.Instance is null, the
            // sweep runs at once instead.
            try { Plugin.Instance.StartCoroutine(SweepNextFrame()); }
            catch { GMArmsRaceStartGameBlockResetPatch.RunSweep("ResetCharacters (rematch, immediate fallback)"); }
        }

        static System.Collections.IEnumerator SweepNextFrame()
        {
            // Waiting one frame lets Unity's deferred Destroy complete, so destroyed targets
            // compare equal to null when the sweep runs.
            yield return null;
            GMArmsRaceStartGameBlockResetPatch.RunSweep("ResetCharacters (rematch, post-destroy)");
            // Cosmetics re-decorate after the destroy.
            try { PlayerColorCosmetic.OnRoundStart(); } catch { }
            // The two cosmetic calls are wrapped separately, so a failure in the first does not
            // skip the second.
            try { PlayerEffectCosmetic.OnRoundStart(); } catch { }
        }
    }
}
