/*
 * Runs scene frames to check the BeastAIConsumeBridge's feeding and the fallback that finishes
 * taming. Results are read from each creature's ZDO keys TameLastFeeding and TameTimeLeft.
 */
using PassiveTree;
using UnityEngine;
using Xunit;

namespace DortaLia.Tests
{
    public class BridgeTests : World
    {
        private static ZDO Zdo(GameObject creature)
        {
            return creature.GetComponent<ZNetView>().GetZDO();
        }

        [Fact]
        public void HungryCreatureWalksToNearestAllowedFoodAndEatsOne()
        {
            GameObject boar = Tame();
            int consumed = 0;
            boar.GetComponent<MonsterAI>().m_onConsumedItem = item => consumed++;
            // The Raspberry is closer, at 2, but is not in the default food list, so it must be
            // passed over for the RawMeat at 5.
            ItemDrop raspberry = Drop("Raspberry", 1, 2f);
            ItemDrop nearest = Drop("RawMeat", 2, 5f);
            ItemDrop further = Drop("RawMeat", 2, 7f);
            GameObject lonely = Tame(Creature<BeastAI>("Lonely"));
            lonely.transform.position = new Vector3(100f, 0f, 0f);
            // The lonely creature is at 100 and this meat is at 111, which is 11 away, beyond the
            // default search range of 10. So nothing is eaten, the creature does not move, and it
            // stays hungry.
            ItemDrop outOfRange = Drop("RawMeat", 1, 111f);

            Run(5f);
            // Only one of the two items in the nearest stack is eaten, and the boar ends within
            // the default consume range of 2.
            Assert.Equal((1, 2, 1), (nearest.m_itemData.m_stack, further.m_itemData.m_stack, raspberry.m_itemData.m_stack));
            Assert.True(raspberry.gameObject.activeInHierarchy);
            Assert.InRange(Vector3.Distance(boar.transform.position, nearest.transform.position), 0f, 2f);
            Assert.Equal(1, consumed);
            Assert.True(Zdo(boar).GetLong("TameLastFeeding", 0L) > 0L);
            Assert.Equal(30f, Zdo(boar).GetFloat("TameTimeLeft", -1f));

            Assert.Equal(1, outOfRange.m_itemData.m_stack);
            Assert.Equal(100f, lonely.transform.position.x);
            Assert.True(lonely.GetComponent<Tameable>().IsHungry());
        }

        /// <summary>
        /// Marks the creature as fed now. Passing false for countdown leaves TameTimeLeft unset.
        /// </summary>
        private static ZDO Fed(GameObject creature, bool countdown = true)
        {
            ZDO zdo = Zdo(creature);
            zdo.Set("TameLastFeeding", ZNet.instance.GetTime().Ticks);
            if (countdown)
                zdo.Set("TameTimeLeft", 30f);
            return zdo;
        }

        [Fact]
        public void FedCreatureIsTamedByTheFallbackOnlyWhileTheGamesTimerStands()
        {
            GameObject plain = Tame(), alerted = Tame(), native = Tame(), uncounted = Tame();
            ZDO plainZdo = Fed(plain), alertedZdo = Fed(alerted), nativeZdo = Fed(native), uncountedZdo = Fed(uncounted, false);
            alerted.GetComponent<MonsterAI>().m_alerted = true;

            Run(5f);
            Assert.Equal(30f, plainZdo.GetFloat("TameTimeLeft", -1f));
            // A creature fed without a countdown is expected to have its timer set to the taming
            // time of 30.
            Assert.Equal(30f, uncountedZdo.GetFloat("TameTimeLeft", -1f));

            for (int frame = 0; frame < 600; frame++)
            {
                // This creature's timer is kept moving by the test, so it never stands still;
                // after 600 frames it reads 30 − 600 × 0.01 = 24.
                nativeZdo.Set("TameTimeLeft", nativeZdo.GetFloat("TameTimeLeft", 0f) - 0.01f);
                Scene.RunFrame();
            }

            Assert.True(plain.GetComponent<Tameable>().IsTamed());
            Assert.Equal(0f, plainZdo.GetFloat("TameTimeLeft", -1f));
            // An alerted creature keeps its timer of 30 and is not tamed.
            Assert.False(alerted.GetComponent<Tameable>().IsTamed());
            Assert.Equal(30f, alertedZdo.GetFloat("TameTimeLeft", -1f));
            Assert.False(native.GetComponent<Tameable>().IsTamed());
            Assert.Equal(24f, nativeZdo.GetFloat("TameTimeLeft", -1f), 1);
        }
    }
}
