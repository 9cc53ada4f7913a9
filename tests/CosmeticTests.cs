using System.Linq;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // Custom character items (ids from 1000) in the character creator.
    public class CosmeticTests
    {
        private static CharacterItem VanillaItem(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<SpriteRenderer>();
            CharacterItem item = go.AddComponent<CharacterItem>();
            item.sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.ARGB32, false), new Rect(0f, 0f, 1f, 1f), Vector2.one, 100f, 0, SpriteMeshType.FullRect, default(Vector4));
            return item;
        }

        private static CharacterCreatorItemLoader Loader()
        {
            World.Reset();
            CharacterCreatorItemLoader loader = CharacterCreatorItemLoader.instance ?? new GameObject("ItemLoader").AddComponent<CharacterCreatorItemLoader>();
            loader.eyes = new[] { VanillaItem("Eye0"), VanillaItem("Eye1") };
            loader.mouths = new[] { VanillaItem("Mouth0") };
            loader.accessories = new[] { VanillaItem("Detail0"), VanillaItem("Detail1") };
            return loader;
        }

        [Fact]
        public void CustomIdResolvesThroughCustomCosmeticsAndVanillaIdsStayWithTheGame()
        {
            CharacterCreatorItemLoader loader = Loader();
            CharacterItem custom = loader.GetItem(1000, CharacterItemType.Detail);
            Assert.NotNull(custom);
            Assert.Same(CustomCosmetics.GetItem(1000, CharacterItemType.Detail), custom);
            Assert.Equal(1000, loader.GetItemID(custom, CharacterItemType.Detail));
            Assert.Same(loader.eyes[1], loader.GetItem(1, CharacterItemType.Eyes));
            Assert.Equal(1, loader.GetItemID(loader.accessories[1], CharacterItemType.Detail));
            Assert.Null(loader.GetItem(1001, CharacterItemType.Detail));
        }

        [Fact]
        public void ACustomItemIsOfferedInTheCharacterCreatorOnceBoughtInTheShop()
        {
            ApiTests.SignedIn();
            Loader();
            var menu = new GameObject("Menu");
            menu.AddComponent<CharacterCreator>();
            CharacterCreatorButtonSpawner spawner = menu.AddComponent<CharacterCreatorButtonSpawner>();
            var list = new GameObject("List");
            spawner.sourceButton = new GameObject("Button");
            spawner.sourceButton.transform.parent = list.transform;
            spawner.sourceButton.AddComponent<CharacterItemButton>();
            new GameObject("ItemParent").transform.parent = spawner.sourceButton.transform;
            spawner.sourceButton.SetActive(false);

            spawner.OpenMenu(CharacterItemType.Detail, 0);
            Assert.Equal(3, list.transform.childCount);
            Assert.Empty(CustomCosmetics.OwnedItemsFor(CharacterItemType.Detail));

            ApiTests.Server.Grant(ApiTests.Me, 200);
            NativeUI.DevOpenTab(NativeUI.ShopTab);
            try
            {
                ApiTests.Until(() => ApiClient.ShopBalance == 200);
                EngineLoop.Step();
                Object.FindObjectsOfType<ClickHandler>().Single(c => c.gameObject.name == "Buy_detail_1000").onClick();
                ApiTests.Until(() => CustomCosmetics.OwnedItemsFor(CharacterItemType.Detail).Count == 1);
            }
            finally { NativeUI.Close(); }
            spawner.OpenMenu(CharacterItemType.Detail, 0);
            Assert.Equal(6, list.transform.childCount);
            // The new button's copy of the item shows: the menu finds it among its active items.
            Assert.Single(list.GetComponentsInChildren<CharacterItem>(false), i => CustomCosmetics.TryGetId(i, out int id) && id == 1000);
        }
    }
}
