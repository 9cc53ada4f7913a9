// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the character menu's
// faces and presets, the player spawn and the card-pick popup, as the avatar files use them;
// each patched method keeps the exact name and parameters its patch binds, out of inlining.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameManager
{
    public bool battleOngoing;
}

public partial class GM_ArmsRace
{
    public int p1Rounds;
    public int p2Rounds;
}

// A face: an id and an offset for the eyes, the mouth and two details.
public class PlayerFace
{
    public int eyeID;
    public Vector2 eyeOffset;
    public int mouthID;
    public Vector2 mouthOffset;
    public int detailID;
    public Vector2 detailOffset;
    public int detail2ID;
    public Vector2 detail2Offset;

    public static PlayerFace CreateFace(int eyeID, Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset, int detail2ID, Vector2 detail2Offset) =>
        new PlayerFace { eyeID = eyeID, eyeOffset = eyeOffset, mouthID = mouthID, mouthOffset = mouthOffset, detailID = detailID, detailOffset = detailOffset, detail2ID = detail2ID, detail2Offset = detail2Offset };
}

// The character menu: the preset faces (playerFaces, one per slot) and, per local player, the
// slot selected and the face worn.
public class CharacterCreatorHandler : MonoBehaviour
{
    public static CharacterCreatorHandler instance;
    public PlayerFace[] playerFaces;
    public int[] selectedFaceID;
    public PlayerFace[] selectedPlayerFaces;

    private void Awake() => instance = this;

    // The menus are the face editors under the handler.
    public void CloseMenus()
    {
        foreach (CharacterCreator menu in GetComponentsInChildren<CharacterCreator>(true)) menu.gameObject.SetActive(false);
    }

    // Each local player wears the preset of its selected slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFaces()
    {
        selectedPlayerFaces = new PlayerFace[selectedFaceID.Length];
        for (int i = 0; i < selectedFaceID.Length; i++) selectedPlayerFaces[i] = playerFaces[selectedFaceID[i]];
    }

    // faceID is the local player the face is selected for.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectFace(int faceID, PlayerFace face, int slot)
    {
        selectedFaceID[faceID] = slot;
        selectedPlayerFaces[faceID] = face;
    }
}

// A preset's portrait in the menu grid (playerId -1) or a player's (its id); a click selects its
// face, slot by its place in the grid, for the first local player.
public class CharacterCreatorPortrait : MonoBehaviour
{
    public int playerId = -1;
    public PlayerFace myFace;

    public void ClickButton() => CharacterCreatorHandler.instance.SelectFace(0, myFace, transform.GetSiblingIndex());
}

// A cosmetic item; the loader's tables hold the base game's by id.
public partial class CharacterItem : MonoBehaviour { }

public partial class CharacterCreatorItemLoader : MonoBehaviour
{
    public static CharacterCreatorItemLoader instance;
    public CharacterItem[] eyes;
    public CharacterItem[] mouths;
    public CharacterItem[] accessories;

    private void Awake() => instance = this;
}

// Dresses a body (or the popup's visualizer) in a face.
public class CharacterCreatorItemEquipper : MonoBehaviour
{
    public PlayerFace face;

    public void EquipFace(PlayerFace newFace) => face = newFace;
}

// Spawns the local player; the body itself is built by whoever runs the stand-in, as fighters are.
public class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;
    public bool hasCreatedLocalPlayer;

    private void Awake() => instance = this;

    // The game's parameters; a call that names no device spawns a keyboard player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePlayer(InControl.InputDevice inputDevice = null, bool isAI = false)
    {
        hasCreatedLocalPlayer = true;
    }
}

// The card-pick popup that shows the picker.
public partial class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;

    private void Awake() => instance = this;
}
