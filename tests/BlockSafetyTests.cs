using System;
using UnityEngine;
using Xunit;

namespace CompetitiveRounds.Tests
{
    // BlockTriggerDoBlockNullSafetyPatch, applied at the start.
    public class BlockSafetyTests
    {
        private static BlockTrigger NewTrigger()
        {
            _ = Host.Plugin;
            return new GameObject("Block").AddComponent<BlockTrigger>();
        }

        [Fact]
        public void DestroyedTriggerSkipsDoBlockAndSaysWhy()
        {
            BlockTrigger trigger = NewTrigger();
            int fired = 0;
            trigger.blockEvent = t => fired++;
            UnityEngine.Object.Destroy(trigger.gameObject);

            trigger.DoBlock(BlockTrigger.BlockTriggerType.Echo);

            Assert.Equal(0, fired);
            Assert.Contains("[BLOCK-SAFETY] DoBlock skipped: triggerType=Echo owner=(GameObject destroyed)", Host.Log);
        }

        [Fact]
        public void LiveTriggerRunsDoBlockAndANullFaultInsideIsSwallowed()
        {
            BlockTrigger trigger = NewTrigger();
            BlockTrigger.BlockTriggerType seen = BlockTrigger.BlockTriggerType.Default;
            trigger.blockEvent = t => seen = t;
            trigger.DoBlock(BlockTrigger.BlockTriggerType.ShieldCharge);
            Assert.Equal(BlockTrigger.BlockTriggerType.ShieldCharge, seen);

            trigger.blockEvent = null;
            trigger.DoBlock(BlockTrigger.BlockTriggerType.Default);
            Assert.Contains("[BLOCK-SAFETY] NRE inside vanilla DoBlock (triggerType=Default instance=alive)", Host.Log);

            trigger.blockEvent = t => throw new InvalidOperationException("other fault");
            Assert.Throws<InvalidOperationException>(() => trigger.DoBlock(BlockTrigger.BlockTriggerType.Default));
        }
    }
}
