// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the map art the mod's map
// settings patch (ArtHandler with its arts, each a backdrop object and a post-processing profile)
// and the camera shake; each patched method keeps the exact name and parameters its patch binds,
// out of inlining.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[Serializable]
public class ArtInstance
{
    public GameObject parent;
    public PostProcessProfile profile;
}

public class ArtHandler : MonoBehaviour
{
    public static ArtHandler instance;
    public ArtInstance[] arts;
    private int currentArt = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    // The arts take turns; the one applied is the only one shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextArt()
    {
        if (arts == null || arts.Length == 0) return;
        currentArt = (currentArt + 1) % arts.Length;
        for (int i = 0; i < arts.Length; i++)
            if (arts[i].parent != null) arts[i].parent.SetActive(i == currentArt);
    }
}

public class Screenshaker : MonoBehaviour
{
    public Vector2 shake;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGameFeel(Vector2 feelDirection)
    {
        shake = new Vector2(shake.x + feelDirection.x, shake.y + feelDirection.y);
    }
}
