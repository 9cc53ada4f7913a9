// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the character creator's
// items and item menu as the cosmetic patches use them; each patched method keeps the exact
// name and parameters its patch binds, out of inlining.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum CharacterItemType
{
    Eyes,
    Mouth,
    Detail
}

public partial class CharacterItem
{
    public Sprite sprite;
    public float scale = 1f;
    public CharacterItemType itemType;
    public Vector2 offset;
    public int slotNr;
}

// The game's items by id, one table per item type; an item is known by its sprite.
public partial class CharacterCreatorItemLoader
{
    private CharacterItem[] Table(CharacterItemType itemType) =>
        itemType == CharacterItemType.Eyes ? eyes : itemType == CharacterItemType.Mouth ? mouths : accessories;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CharacterItem GetItem(int itemID, CharacterItemType itemType) => Table(itemType)[itemID];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetItemID(CharacterItem newSprite, CharacterItemType itemType) => Array.FindIndex(Table(itemType), t => t != null && t.sprite == newSprite.sprite);
}

// The face being edited.
public class CharacterCreator : MonoBehaviour
{
    public PlayerFace currentPlayerFace = new PlayerFace();
}

public class CharacterItemButton : MonoBehaviour
{
    public CharacterItemType itemType;
    public int slotNr;
}

// Lists the items of one type as buttons, each a copy of the source button holding the item.
public class CharacterCreatorButtonSpawner : MonoBehaviour
{
    public GameObject sourceButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenMenu(CharacterItemType target, int slotNr)
    {
        CharacterCreatorItemLoader loader = CharacterCreatorItemLoader.instance;
        foreach (CharacterItem item in target == CharacterItemType.Eyes ? loader.eyes : target == CharacterItemType.Mouth ? loader.mouths : loader.accessories)
        {
            GameObject button = Instantiate(sourceButton, sourceButton.transform.parent);
            button.SetActive(true);
            Instantiate(item.gameObject, button.transform.Find("ItemParent"));
            CharacterItemButton b = button.GetComponent<CharacterItemButton>();
            b.itemType = target;
            b.slotNr = slotNr;
        }
    }

    // Marks the button of the item the face wears.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectButton(CharacterItemType itemType, int slotNr)
    {
        PlayerFace face = GetComponent<CharacterCreator>().currentPlayerFace;
        int id = itemType == CharacterItemType.Eyes ? face.eyeID : itemType == CharacterItemType.Mouth ? face.mouthID : slotNr == 0 ? face.detailID : face.detail2ID;
        foreach (Transform child in sourceButton.transform.parent)
        {
            CharacterItem item = child.GetComponentInChildren<CharacterItem>();
            Transform dot = child.Find("SelectedDot");
            if (item != null && dot != null) dot.gameObject.SetActive(CharacterCreatorItemLoader.instance.GetItemID(item, itemType) == id);
        }
    }
}
