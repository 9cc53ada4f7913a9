// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the map call-in and the
// player move the identity-clock patches bind, with the exact names and parameters, kept out of
// inlining.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MapManager
{
    public int currentLevelID;

    // The map the master chose comes in and the fighters are put on its spawn points.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_CallInNewMapAndMovePlayers(int mapID)
    {
        currentLevelID = mapID;
        PlayerManager.instance.MovePlayers(GetSpawnPoints());
    }
}

public partial class PlayerManager
{
    // Each fighter, in roster order, to the spawn point of the same index.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MovePlayers(SpawnPoint[] spawnPoints)
    {
        for (int i = 0; i < players.Count && i < spawnPoints.Length; i++)
            players[i].transform.position = spawnPoints[i].localStartPos;
    }
}

