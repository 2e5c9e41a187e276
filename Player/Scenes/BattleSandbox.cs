using UnityEngine;

namespace Player
{
    /// <summary>The battle sandbox: the OnGUI driver, whose BTL_BattleController comes on its first use, and the
    /// enemy roster that "Load Random" rebuilds.</summary>
    public static class BattleSandboxScene
    {
        public static void Build()
        {
            // The driver gets its battle controller on first use, so nothing is wired here.
            new GameObject("BattleSandbox").AddComponent<BTL_BattleSimpleUIDriver>();
            new GameObject("EnemyRoster").AddComponent<BTL_EnemyRosterUI>();
        }
    }
}
