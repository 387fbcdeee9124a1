/*
 * Checks that the plug-in's patch adapts a BeastAI creature while the Plugin component exists.
 * Once that component is destroyed, AddTame gives the mod's plain result: a taming time of 30, no
 * bridge and an empty group.
 */
using LetMeTameYou;
using PassiveTree;
using UnityEngine;
using Xunit;

namespace DortaLia.Tests
{
    public class LoadTests : World
    {
        [Fact]
        public void PluginPatchesAddTameUntilDestroyed()
        {
            GameObject adapted = Tame();
            Assert.NotNull(adapted.GetComponent<BeastAIConsumeBridge>());
            Assert.Equal("Boar", adapted.GetComponent<Character>().m_group);
            Assert.Contains("loaded", Log.ToString());

            Object.DestroyImmediate(Plugin);
            GameObject plain = Tame();
            Assert.Equal(30f, plain.GetComponent<Tameable>().m_tamingTime);
            Assert.Null(plain.GetComponent<BeastAIConsumeBridge>());
            Assert.Equal("", plain.GetComponent<Character>().m_group);
        }
    }
}
