// Small replacement for the mod Path of Valheiman: its creatures' AI, a MonsterAI. It is not that mod.
namespace PassiveTree
{
    public class BeastAI : MonsterAI
    {
    }
}
