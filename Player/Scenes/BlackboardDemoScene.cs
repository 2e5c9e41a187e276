using CylaLor.UtilityAI.Sample;
using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;
using static Player.WiseFelineScene;

namespace Player
{
    /// <summary>The blackboard demo (part 004): a cube that PlayWithBlackboard moves and colours from its blackboard;
    /// Space sets the colour to red, and a changer lifts the position by 0.5 m every second.</summary>
    internal static class BlackboardDemoScene
    {
        internal static void Build()
        {
            var cube = new GameObject("Cube");
            cube.AddComponent<MeshRenderer>();
            var play = cube.AddComponent<PlayWithBlackboard>();
            play.blackboard = cube.AddComponent<BlackBoard>();
            play.colorChange = new BlackBoardChange { key = "color", type = BlackBoardValueType.Vector3, vector3Value = new Vector3(1f, 0f, 0f) };
            play.changer = new BlackBoardChangeer
            {
                change = new BlackBoardChange { key = "position", type = BlackBoardValueType.Vector3, addInsteadOfSet = true, vector3Value = new Vector3(0f, 0.5f, 0f) },
                delay = 1f,
                interval = 1f,
            };
            MainCamera();
        }
    }
}
