/*
 * Harmony patches on game combat methods forward each call to a matching static method on
 * CombatEvidence, covering gun attacks, projectile setup, hits and contacts, bounces, blocks,
 * reloads, dealt damage, incoming force and damage, death, network sync and per-frame movement.
 * Paired entry and exit hooks carry a value from the prefix to the postfix or finalizer through
 * Harmony's __state, so each exit call sees what its own entry produced for that same invocation.
 * Every forward sits in an empty catch, so a failure inside CombatEvidence never reaches the
 * patched method, and each finalizer hands back the original exception unchanged.
 */
using HarmonyLib;

namespace CompetitiveRounds
{
    // ---- Gun.Attack entry/exit -------------------------------------------------------
    [HarmonyPatch(typeof(Gun), "Attack")]
    internal static class CombatEvidence_AttackPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gun __instance, bool forceAttack, bool useAmmo, out long __state)
        {
            // The catch can swallow a throw before AttackEnter assigns its out value, so __state
            // needs a definite value here for the method to compile; the postfix then receives 0
            // in that case.
            __state = 0;
            try { CombatEvidence.AttackEnter(__instance, forceAttack, useAmmo, out __state); } catch {}
        }

        /// <summary>
        /// Harmony skips a postfix when the original throws, so AttackExit runs only on a normal
        /// return, with __result holding the bool that Attack returned.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Gun __instance, bool __result, bool forceAttack, long __state)
        {
            try { CombatEvidence.AttackExit(__instance, __result, forceAttack, __state); } catch {}
        }
    }

    // ---- ProjectileInit.RPCA_Init{,_noAmmoUse,_SeparateGun} --------------------------
    [HarmonyPatch(typeof(ProjectileInit), "RPCA_Init")]
    internal static class CombatEvidence_InitAmmoPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ProjectileInit __instance, int senderID, out int __state)
        {
            // __state is an int on this patch because InitEnter's return value is kept here,
            // unlike the two sibling variants, which ignore it.
            __state = 0;
            // The third argument tags which RPC variant fired: 0 here, 1 for RPCA_Init_noAmmoUse
            // and 2 for RPCA_Init_SeparateGun.
            try { __state = CombatEvidence.InitEnter(__instance, senderID, 0); } catch {}
        }

        /// <summary>
        /// A finalizer runs whether or not RPCA_Init throws, so InitExit always gets its paired
        /// call, even when the original fails.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception Finalizer(ProjectileInit __instance, int __state, System.Exception __exception)
        {
            try { CombatEvidence.InitExit(__instance, __state); } catch {}
            // Returning the exception Harmony passed in, which is null on success, keeps the
            // original failure unchanged; returning null instead would swallow it.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ProjectileInit), "RPCA_Init_noAmmoUse")]
    internal static class CombatEvidence_InitNoAmmoPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ProjectileInit __instance, int senderID)
        {
            // There is no exit hook, and InitEnter's return value is discarded, so this variant is
            // recorded only on entry.
            try { CombatEvidence.InitEnter(__instance, senderID, 1); } catch {}
        }
    }

    [HarmonyPatch(typeof(ProjectileInit), "RPCA_Init_SeparateGun")]
    internal static class CombatEvidence_InitSeparatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(ProjectileInit __instance, int senderID)
        {
            try { CombatEvidence.InitEnter(__instance, senderID, 2); } catch {}
        }
    }

    // ---- GunAmmo.ReloadAmmo ----------------------------------------------------------
    [HarmonyPatch(typeof(GunAmmo), "ReloadAmmo")]
    internal static class CombatEvidence_ReloadPatch
    {
        [HarmonyPrefix]
        private static void Prefix(GunAmmo __instance, bool playSound)
        {
            // Only entry is recorded; whether a sound plays is passed through as the caller gave
            // it.
            try { CombatEvidence.ReloadEnter(__instance, playSound); } catch {}
        }
    }

    // ---- ProjectileHit.RPCA_DoHit and .Hit -------------------------------------------
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class CombatEvidence_HitPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ProjectileHit __instance, UnityEngine.Vector2 hitPoint,
            UnityEngine.Vector2 vel, int viewID, bool wasBlocked, out long __state)
        {
            __state = 0;
            // HitEnter fills __state, which travels to HitExit below for this same RPCA_DoHit
            // call.
            try { CombatEvidence.HitEnter(__instance, hitPoint, vel, viewID, wasBlocked, out __state); } catch {}
        }

        /// <summary>
        /// Using a finalizer rather than a postfix keeps HitExit paired with HitEnter when
        /// RPCA_DoHit throws.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception Finalizer(ProjectileHit __instance, long __state, System.Exception __exception)
        {
            try { CombatEvidence.HitExit(__instance, __state); } catch {}
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "Hit")]
    internal static class CombatEvidence_ContactPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ProjectileHit __instance, HitInfo hit)
        {
            // HitInfo is forwarded before Hit runs, so CombatEvidence sees the contact ahead of
            // any effect Hit has.
            try { CombatEvidence.ContactEnter(__instance, hit); } catch {}
        }
    }

    // ---- Block.RPCA_DoBlock and .TryBlock --------------------------------------------
    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class CombatEvidence_BlockPatch
    {
        /// <summary>
        /// The only hook on RPCA_DoBlock is this finalizer, so BlockDone is called after the block
        /// RPC finishes, with or without an exception.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception Finalizer(Block __instance, System.Exception __exception)
        {
            try { CombatEvidence.BlockDone(__instance); } catch {}
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Block), "TryBlock")]
    internal static class CombatEvidence_TryBlockPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Block __instance, out long __state)
        {
            __state = 0;
            // TryBlock's entry value is carried to its postfix; if TryBlock throws, TryBlockExit
            // is not called.
            try { CombatEvidence.TryBlockEnter(__instance, out __state); } catch {}
        }

        [HarmonyPostfix]
        private static void Postfix(Block __instance, long __state)
        {
            try { CombatEvidence.TryBlockExit(__instance, __state); } catch {}
        }
    }

    // ---- CharacterStatModifiers.DealtDamage ------------------------------------------
    [HarmonyPatch(typeof(CharacterStatModifiers), "DealtDamage")]
    internal static class CombatEvidence_DealtPatch
    {
        /// <summary>
        /// A postfix here means Dealt sees the modifiers after DealtDamage has already changed
        /// them.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CharacterStatModifiers __instance)
        {
            try { CombatEvidence.Dealt(__instance); } catch {}
        }
    }

    // ---- BounceEffectRetarget.SetNewVel (target-bounce) ------------------------------
    [HarmonyPatch(typeof(BounceEffectRetarget), "SetNewVel")]
    internal static class CombatEvidence_TargetBouncePatch
    {
        [HarmonyPrefix]
        private static void Prefix(BounceEffectRetarget __instance, UnityEngine.Vector2 newVel)
        {
            // newVel is captured before SetNewVel applies it, so CombatEvidence sees the requested
            // velocity ahead of the change.
            try { CombatEvidence.TargetBounce(__instance, newVel); } catch {}
        }
    }

    // ---- ScreenEdgeBounce.DoHit (edge-bounce) ----------------------------------------
    [HarmonyPatch(typeof(ScreenEdgeBounce), "DoHit")]
    internal static class CombatEvidence_EdgeBouncePatch
    {
        [HarmonyPrefix]
        private static void Prefix(ScreenEdgeBounce __instance, out long __state)
        {
            __state = 0;
            // EdgeBounce is the entry half and EdgeBounceExit the exit half, paired through
            // __state.
            try { CombatEvidence.EdgeBounce(__instance, out __state); } catch {}
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(ScreenEdgeBounce __instance, long __state, System.Exception __exception)
        {
            try { CombatEvidence.EdgeBounceExit(__instance, __state); } catch {}
            return __exception;
        }
    }

    // ---- SyncProjectile.OnPhotonSerializeView ----------------------------------------
    [HarmonyPatch(typeof(Photon.Pun.SyncProjectile), "OnPhotonSerializeView")]
    internal static class CombatEvidence_SyncPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Photon.Pun.SyncProjectile __instance, Photon.Pun.PhotonStream stream)
        {
            // SyncRead receives the same PhotonStream after OnPhotonSerializeView has finished
            // with it.
            try { CombatEvidence.SyncRead(__instance, stream); } catch {}
        }
    }

    // ---- HealthHandler.RPCA_SendTakeForce / RPCA_SendTakeDamage / RPCA_Die ----------
    [HarmonyPatch(typeof(HealthHandler), "RPCA_SendTakeForce")]
    internal static class CombatEvidence_ForcePatch
    {
        [HarmonyPrefix]
        private static void Prefix(HealthHandler __instance, UnityEngine.Vector2 force, out long __state)
        {
            __state = 0;
            // ForceEnter receives the force vector before RPCA_SendTakeForce applies it.
            try { CombatEvidence.ForceEnter(__instance, force, out __state); } catch {}
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(HealthHandler __instance, long __state, System.Exception __exception)
        {
            // Called even when RPCA_SendTakeForce throws, so ForceExit always closes the pair
            // opened by ForceEnter.
            try { CombatEvidence.ForceExit(__instance, __state); } catch {}
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_SendTakeDamage")]
    internal static class CombatEvidence_DamagePatch
    {
        [HarmonyPrefix]
        private static void Prefix(HealthHandler __instance, UnityEngine.Vector2 damage,
            HealthHandler.DamageSource damageSource, out long __state)
        {
            __state = 0;
            try
            {
                // Only the out-of-bounds source is passed on, as a flag; every other damage source
                // arrives as false.
                CombatEvidence.DamageEnter(__instance, damage, damageSource == HealthHandler.DamageSource.OutOfBounds, out __state);
            }
            catch {}
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(HealthHandler __instance, long __state, System.Exception __exception)
        {
            // Closes the pair opened by DamageEnter, using the value it placed in __state.
            try { CombatEvidence.DamageExit(__instance, __state); } catch {}
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    internal static class CombatEvidence_DiePatch
    {
        [HarmonyPrefix]
        private static void Prefix(HealthHandler __instance)
        {
            // Called before the death RPC runs; there is no exit hook.
            try { CombatEvidence.Die(__instance); } catch {}
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class CombatEvidence_DiePhoenixPatch
    {
        [HarmonyPrefix]
        private static void Prefix(HealthHandler __instance)
        {
            // Phoenix deaths go through the same Die call as ordinary ones, so CombatEvidence.Die
            // gets no argument that separates the two.
            try { CombatEvidence.Die(__instance); } catch {}
        }
    }

    // ---- BounceEffectRetarget.FindTarget ---------------------------------------------
    [HarmonyPatch(typeof(BounceEffectRetarget), "FindTarget")]
    internal static class CombatEvidence_FindTargetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(BounceEffectRetarget __instance, HitInfo hit, Player __result)
        {
            // A postfix, so __result is the Player that FindTarget chose for the hit passed in.
            try { CombatEvidence.FindTarget(__instance, hit, __result); } catch {}
        }
    }

    // ---- MoveTransform.Update --------------------------------------------------------
    [HarmonyPatch(typeof(MoveTransform), "Update")]
    internal static class CombatEvidence_MovePatch
    {
        [HarmonyPrefix]
        private static void Prefix(MoveTransform __instance, out long __state)
        {
            __state = 0;
            // MoveTransform.Update runs each frame for every moving object, so this entry and exit
            // pair fires on every frame for each instance.
            try { CombatEvidence.MoveEnter(__instance, out __state); } catch {}
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(MoveTransform __instance, long __state, System.Exception __exception)
        {
            // Called on every frame, even when Update throws, so MoveExit always follows MoveEnter
            // for that frame.
            try { CombatEvidence.MoveExit(__instance, __state); } catch {}
            return __exception;
        }
    }
}
