/*
 * Hooks the character creator with Harmony so that custom cosmetics served by CustomCosmetics sit
 * alongside the vanilla items. The two loader prefixes translate between item IDs and
 * CharacterItem objects, and hand anything they do not claim back to the vanilla methods. The
 * spawner postfixes run after the vanilla menu code. They clone the spawner's source button once
 * for each owned custom item of the opened type, and light the SelectedDot on the button whose ID
 * matches the slot's current ID. Both postfixes catch every exception, so a failure only leaves
 * custom buttons missing or unmarked.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    [HarmonyPatch(typeof(CharacterCreatorItemLoader), nameof(CharacterCreatorItemLoader.GetItem))]
    internal static class CosmeticGetItemPatch
    {
        /// <summary>
        /// Returning false skips the original GetItem and uses the __result from CustomCosmetics.
        /// IDs below FirstId return true and resolve through the vanilla loader unchanged.
        /// </summary>
        private static bool Prefix(int itemID, CharacterItemType itemType, ref CharacterItem __result)
        {
            if (itemID < CustomCosmetics.FirstId) return true;
            __result = CustomCosmetics.GetItem(itemID, itemType);
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterCreatorItemLoader), nameof(CharacterCreatorItemLoader.GetItemID))]
    internal static class CosmeticGetItemIdPatch
    {
        /// <summary>
        /// Only items that TryGetId recognises get their custom ID; any other item falls through to
        /// the vanilla GetItemID.
        /// </summary>
        private static bool Prefix(CharacterItem newSprite, ref int __result)
        {
            if (CustomCosmetics.TryGetId(newSprite, out int id))
            {
                __result = id;
                return false;
            }
            return true;
        }
    }

    // Injects custom items into the creator list after vanilla population.
    [HarmonyPatch(typeof(CharacterCreatorButtonSpawner), nameof(CharacterCreatorButtonSpawner.OpenMenu),
        new System.Type[] { typeof(CharacterItemType), typeof(int) })]
    internal static class CosmeticButtonSpawnerPatch
    {
        private static void Postfix(CharacterCreatorButtonSpawner __instance, CharacterItemType target, int slotNr)
        {
            try
            {
                // This runs before the empty-list return, so it happens on every menu open even
                // when nothing custom is owned.
                CustomCosmetics.EnsureVanillaItemMaterial();
                var owned = CustomCosmetics.OwnedItemsFor(target);
                if (owned.Count == 0) return;

                var creator = __instance.GetComponent<CharacterCreator>();
                GameObject source = __instance.sourceButton;
                if (source == null) return;

                // The current ID is read once before the loop and compared with each def.Id to
                // mark the equipped custom item.
                int currentId = CustomCosmetics.CurrentFaceIdFor(creator, target, slotNr);

                foreach (var def in owned)
                {
                    // The clone is parented beside the source button so it joins the vanilla
                    // buttons. It is activated explicitly in case the source itself is inactive.
                    var btnGo = Object.Instantiate(source, source.transform.parent);
                    btnGo.SetActive(true);

                    var itemParent = btnGo.transform.Find("ItemParent");
                    var previewInst = Object.Instantiate(def.Template.gameObject, itemParent);

                    var btn = btnGo.GetComponent<CharacterItemButton>();
                    btn.itemType = target;
                    btn.slotNr = slotNr;

                    var panelItem = btnGo.GetComponentInChildren<CharacterItem>();
                    if (panelItem != null) panelItem.sprite = def.Template.sprite;

                    var itemParentItem = previewInst.GetComponentInChildren<CharacterItem>();
                    var itemParentSr = previewInst.GetComponentInChildren<SpriteRenderer>();

                    if (itemParentItem != null)
                    {
                        // The preview copies the template's sorting order and receives this slot's
                        // scale, offset, type and slot number so it renders like the real item.
                        itemParentItem.GetComponent<SpriteRenderer>().sortingOrder =
                            def.Template.GetComponent<SpriteRenderer>().sortingOrder;
                        itemParentItem.scale = def.Scale;
                        itemParentItem.itemType = target;
                        itemParentItem.offset = def.Offset;
                        itemParentItem.slotNr = slotNr;
                    }

                    if (itemParentSr != null)
                    {
                        // Scale is applied uniformly, so a def.Scale of 1.5 gives a localScale of
                        // (1.5, 1.5).
                        itemParentSr.transform.localPosition = def.Offset;
                        itemParentSr.transform.localScale = def.Scale * Vector2.one;
                    }

                    if (currentId == def.Id)
                    {
                        var dot = btnGo.transform.Find("SelectedDot");
                        if (dot != null) dot.gameObject.SetActive(true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Only the message is logged; buttons cloned before the failure stay in the menu.
                Plugin.Log.LogWarning("[COSMETIC] OpenMenu inject failed: " + ex.Message);
            }
        }
    }

    // Shows the selected dot on the custom item's button when it is chosen.
    [HarmonyPatch(typeof(CharacterCreatorButtonSpawner), nameof(CharacterCreatorButtonSpawner.SelectButton))]
    internal static class CosmeticSelectButtonPatch
    {
        private static void Postfix(CharacterCreatorButtonSpawner __instance, CharacterItemType itemType, int slotNr)
        {
            try
            {
                var creator = __instance.GetComponent<CharacterCreator>();
                int id = CustomCosmetics.CurrentFaceIdFor(creator, itemType, slotNr);
                // Vanilla IDs return here, leaving the dot handling to the original SelectButton.
                if (id < CustomCosmetics.FirstId) return;
                GameObject source = __instance.sourceButton;
                if (source == null) return;
                // This walks the source button's siblings, which include the clones added by
                // OpenMenu.
                foreach (Transform child in source.transform.parent) // live buttons only
                {
                    if (!child.gameObject.activeSelf) continue;
                    var item = child.GetComponentInChildren<CharacterItem>();
                    if (item == null) continue;
                    // Buttons whose item TryGetId does not recognise, or whose ID differs from the
                    // selected one, are skipped.
                    if (!CustomCosmetics.TryGetId(item, out int itemId) || itemId != id) continue;
                    var dot = child.Find("SelectedDot");
                    if (dot != null) dot.gameObject.SetActive(true);
                }
            }
            catch { /* purely cosmetic; never break selection */ }
        }
    }
}
