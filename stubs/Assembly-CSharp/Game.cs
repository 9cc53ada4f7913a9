// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the global-namespace
// classes the mod uses, each patched method with the exact name and parameters its patch binds,
// kept out of inlining, doing the plainest thing its name says to the stand-in's own state.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType
    {
        Default,
        ShieldCharge,
        Echo
    }

    // What the block fires; the game wires it up in the editor, here whoever builds the block does.
    public Action<BlockTriggerType> blockEvent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoBlock(BlockTriggerType triggerType)
    {
        blockEvent(triggerType);
    }
}
