using System.Collections.Generic;
using UnityEngine;

namespace CompetitiveRounds
{
    // The mod's own character items, with ids from 1000 up so they never meet the game's. Their
    // art is not part of this repository: the item here carries a blank placeholder sprite. Which
    // items the player may wear is what the mod holds from its shop; nothing is owned until the
    // shop says so, and no setting grants one.
    internal static class CustomCosmetics
    {
        internal const int FirstId = 1000;

        internal sealed class Def
        {
            internal int Id;
            internal CharacterItemType Type;
            internal float Scale = 1f;
            internal Vector2 Offset;
            internal CharacterItem Template;
        }

        private static readonly List<Def> _defs = new List<Def>
        {
            new Def { Id = FirstId, Type = CharacterItemType.Detail }
        };

        private static readonly HashSet<int> _owned = new HashSet<int>();
        private static bool _initialized;

        // Builds each item's hidden template, once.
        internal static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            var blank = Sprite.Create(new Texture2D(1, 1, TextureFormat.ARGB32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, default(Vector4));
            // The holder hides the templates, which stay active themselves, so a copy the
            // creator's menu makes of one shows.
            var holder = new GameObject("CustomItems");
            Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);
            foreach (Def def in _defs)
            {
                var go = new GameObject("CustomItem_" + def.Id);
                go.transform.SetParent(holder.transform, false);
                go.AddComponent<SpriteRenderer>().sprite = blank;
                CharacterItem item = go.AddComponent<CharacterItem>();
                item.sprite = blank;
                item.itemType = def.Type;
                item.scale = def.Scale;
                item.offset = def.Offset;
                def.Template = item;
            }
            Plugin.Log.LogInfo("[COSMETIC] " + _defs.Count + " custom item(s) ready, " + _owned.Count + " owned");
        }

        internal static CharacterItem GetItem(int id, CharacterItemType type)
        {
            Initialize();
            Def def = _defs.Find(d => d.Id == id && d.Type == type);
            return def != null ? def.Template : null;
        }

        // A custom item is known by its sprite, whichever copy of it the menu holds.
        internal static bool TryGetId(CharacterItem item, out int id)
        {
            Initialize();
            Def def = item == null ? null : _defs.Find(d => d.Template.sprite == item.sprite);
            id = def != null ? def.Id : -1;
            return def != null;
        }

        // What the shop says the player owns (its items from FirstId up).
        internal static void SetOwned(List<int> ids)
        {
            _owned.Clear();
            _owned.UnionWith(ids);
            Plugin.Log.LogInfo("[COSMETIC] " + _owned.Count + " custom item(s) owned");
        }

        internal static List<Def> OwnedItemsFor(CharacterItemType type)
        {
            Initialize();
            return _defs.FindAll(d => d.Type == type && _owned.Contains(d.Id));
        }

        // The id the edited face wears in this slot; details have two slots.
        internal static int CurrentFaceIdFor(CharacterCreator creator, CharacterItemType type, int slotNr)
        {
            PlayerFace face = creator != null ? creator.currentPlayerFace : null;
            if (face == null) return -1;
            if (type == CharacterItemType.Eyes) return face.eyeID;
            if (type == CharacterItemType.Mouth) return face.mouthID;
            return slotNr == 0 ? face.detailID : face.detail2ID;
        }

        // Custom items draw with the material the game's own items use.
        internal static void EnsureVanillaItemMaterial()
        {
            Initialize();
            CharacterCreatorItemLoader loader = CharacterCreatorItemLoader.instance;
            SpriteRenderer vanilla = loader != null && loader.eyes != null && loader.eyes.Length > 0 && loader.eyes[0] != null ? loader.eyes[0].GetComponent<SpriteRenderer>() : null;
            if (vanilla == null) return;
            foreach (Def def in _defs)
                def.Template.GetComponent<SpriteRenderer>().sharedMaterial = vanilla.sharedMaterial;
        }
    }
}
