/*
 * Checks how the plug-in's patch on TameManager.AddTame treats each kind of creature, taming it
 * through World.Tame, whose defaults are a taming time of 30 and RawMeat as food. Creatures left
 * to the mod are recognised by a taming time of 30 with no BeastAIConsumeBridge and an empty
 * group. Adapted BeastAI creatures are checked for their group, Tameable values, food list,
 * bridge, breeding values and young. Private Procreation fields are filled through reflection
 * beforehand, so that their clearing can be seen.
 */
using System.Linq;
using System.Reflection;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace DortaLia.Tests
{
    public class AdapterTests : World
    {
        /// <summary>
        /// A creature passed on to the mod gets no bridge, and its group stays empty.
        /// </summary>
        private static void AssertLeftToTheMod(GameObject creature)
        {
            Assert.Null(creature.GetComponent<BeastAIConsumeBridge>());
            Assert.Equal("", creature.GetComponent<Character>().m_group);
        }

        [Fact]
        public void CreaturesTheAdapterDoesNotOwnGoOnToTheMod()
        {
            GameObject animal = Creature<BeastAI>();
            animal.AddComponent<AnimalAI>();
            GameObject humanoid = new GameObject("Dverger");
            humanoid.AddComponent<BeastAI>();
            humanoid.AddComponent<Humanoid>();
            // A plain MonsterAI, a BeastAI that also has an AnimalAI, a BeastAI on a Humanoid, and
            // a boar whose settings name an egg are all expected to be left to the mod.
            foreach (GameObject creature in new[] { Tame(Creature<MonsterAI>()), Tame(animal), Tame(humanoid),
                         Tame(configure: s => s.egg = "DragonEgg") })
            {
                Assert.Equal(30f, creature.GetComponent<Tameable>().m_tamingTime);
                AssertLeftToTheMod(creature);
            }

            GameObject removed = Creature<BeastAI>();
            removed.AddComponent<Tameable>();
            // With removeTameable, the Tameable is destroyed and the adapter adds nothing.
            Tame(removed, s => s.removeTameable = true);
            Assert.Null(removed.GetComponent<Tameable>());
            AssertLeftToTheMod(removed);
        }

        [Fact]
        public void PovCreatureGetsGroupTameableFoodAndBridge()
        {
            GameObject boar = Tame(configure: s =>
            {
                s.commandable = false;
                s.fedDuration = 60f;
                // The separators are mixed (semicolon, colon, comma and spaces), and Stone is not
                // in ObjectDB, which World fills only with RawMeat and Raspberry. So two prefabs
                // are expected, in the order they are listed.
                s.consumeItems = "RawMeat; Stone :Raspberry,";
                s.consumeRange = 3f;
                s.consumeSearchRange = 20f;
                s.consumeSearchInterval = 5f;
            });
            Tameable tameable = boar.GetComponent<Tameable>();
            MonsterAI ai = boar.GetComponent<MonsterAI>();
            // The expected group matches the creature's name, Boar(Clone), without its (Clone)
            // suffix.
            Assert.Equal("Boar", boar.GetComponent<Character>().m_group);
            // Commandable and fed duration come from the settings, and the taming time of 30 comes
            // from World.Tame.
            Assert.Equal((false, 30f, 60f), (tameable.m_commandable, tameable.m_tamingTime, tameable.m_fedDuration));
            Assert.Equal(new[] { "RawMeat", "Raspberry" }, ai.m_consumeItems.Select(item => item.name));
            Assert.Equal((3f, 20f, 5f), (ai.m_consumeRange, ai.m_consumeSearchRange, ai.m_consumeSearchInterval));
            Assert.NotNull(boar.GetComponent<BeastAIConsumeBridge>());

            // A special group is used as the group instead of the name.
            Assert.Equal("Pack", Tame(configure: s => s.specialGroup = "Pack").GetComponent<Character>().m_group);
            GameObject hostile = Creature<BeastAI>();
            hostile.GetComponent<Character>().m_group = "Wild";
            // hostileToSelf empties a group that was already set, here Wild.
            Assert.Equal("", Tame(hostile, s => s.hostileToSelf = true).GetComponent<Character>().m_group);
            Assert.Null(Tame(configure: s => s.consumeItems = "").GetComponent<BeastAIConsumeBridge>());
        }

        [Fact]
        public void BreedingIsSetUpWithNormalisedChanceRangesAndYoung()
        {
            GameObject boar = Creature<BeastAI>();
            Procreation proc = boar.AddComponent<Procreation>();
            // Both cached prefabs are pointed at the boar, so the null check below shows that the
            // adapter cleared them.
            FieldInfo[] caches = { typeof(Procreation).GetField("m_offspringPrefab", BindingFlags.Instance | BindingFlags.NonPublic),
                typeof(Procreation).GetField("m_myPrefab", BindingFlags.Instance | BindingFlags.NonPublic) };
            foreach (FieldInfo cache in caches)
                cache.SetValue(proc, boar);

            Tame(boar, s =>
            {
                // A chance above 1 is taken as a percentage, so 50 is expected to become 0.5.
                s.pregnancyChance = 50f;
                s.pregnancyDuration = 90f;
                s.maxCreatures = 3;
                s.size = 2f;
                s.growTime = 120f;
            });
            Assert.Equal(0.5f, proc.m_pregnancyChance, 4);
            // These are the ranges and update interval expected for a size of 2.
            Assert.Equal((3, 90f, 20f), (proc.m_maxCreatures, proc.m_pregnancyDuration, proc.m_updateInterval));
            Assert.Equal((8f, 20f), (proc.m_partnerCheckRange, proc.m_totalCheckRange));
            Assert.All(caches, cache => Assert.Null(cache.GetValue(proc)));
            // The Procreation started with no offspring, so young carrying a Growup with the
            // configured grow time must have been supplied.
            Assert.Equal(120f, proc.m_offspring.GetComponent<Growup>().m_growTime);

            // A chance of 500 would be 5 as a fraction, which is out of range, so the default of
            // 0.66 is expected instead.
            Assert.Equal(0.66f, Tame(configure: s => s.pregnancyChance = 500f).GetComponent<Procreation>().m_pregnancyChance, 4);
            GameObject barren = Creature<BeastAI>();
            barren.AddComponent<Procreation>();
            // With procreation off, the creature's existing Procreation is removed.
            Assert.Null(Tame(barren, s => s.procreation = false).GetComponent<Procreation>());
        }

        /// <summary>
        /// A BeastAI boar whose Procreation already names the given offspring.
        /// </summary>
        private static GameObject Bred(GameObject offspring)
        {
            GameObject creature = Creature<BeastAI>();
            creature.AddComponent<Procreation>().m_offspring = offspring;
            return creature;
        }

        [Fact]
        public void OffspringIsKeptReplacedOrTakenFromTheScene()
        {
            GameObject piglet = new GameObject("Piglet");
            Growup growup = piglet.AddComponent<Growup>();
            GameObject egg = new GameObject("BoarEgg");
            egg.AddComponent<EggGrow>().m_grownPrefab = piglet;
            GameObject young = new GameObject("Boar_Young");
            young.AddComponent<Growup>();
            // Boar_Young is registered with ZNetScene so that it can be found by name.
            Prefabs.m_prefabs.Add(young);

            // Existing offspring is kept, and its Growup takes the new grow time.
            Assert.Same(piglet, Tame(Bred(piglet), s => s.growTime = 90f).GetComponent<Procreation>().m_offspring);
            Assert.Equal(90f, growup.m_growTime);
            // An egg is kept as the offspring, and the grow time goes to the Growup of the piglet
            // it hatches into.
            Assert.Same(egg, Tame(Bred(egg), s => s.growTime = 120f).GetComponent<Procreation>().m_offspring);
            Assert.Equal(120f, growup.m_growTime);

            // With offspringOverwrite set, the named prefab from the scene replaces the existing
            // piglet.
            Procreation replaced = Tame(Bred(piglet), s =>
            {
                s.offspringOverwrite = true;
                s.offspringPrefab = "Boar_Young";
                s.growTime = 150f;
            }).GetComponent<Procreation>();
            Assert.Same(young, replaced.m_offspring);
            Assert.Equal(150f, young.GetComponent<Growup>().m_growTime);

            // A name that is not in the scene leaves no offspring, and the log records a fall back
            // to the mod's own AddTame.
            Assert.Null(Tame(configure: s => s.offspringPrefab = "Nothing").GetComponent<Procreation>().m_offspring);
            Assert.Contains("Falling back to original LMTY AddTame", Log.ToString());
        }
    }
}
