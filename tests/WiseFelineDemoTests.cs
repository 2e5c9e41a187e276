using System.Linq;
using CylaLor.UtilityAI.Sample;
using CylaLor.WiseFeline;
using CylaLor.WiseFeline.BlackBoards;
using CylaLor.WiseFeline.LifeSimLight;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The WiseFeline demos, each through the scene the Player builds.</summary>
    public class WiseFelineDemoTests : PlayerTest
    {
        private static BlackBoard Board(string agent) => GameObject.Find(agent).GetComponent<BlackBoard>();

        // The cats keep company, hunt and eat the mice, the home breeds them back, the human drives the car
        // from 08:00 until the car is parked after 18:00, and the clock turns the sun.
        [Fact]
        public void LifeSim_AgentsLiveByTheirNeeds_AndTheClockDrivesTheDay()
        {
            Player.Program.Start("LifeSim");
            var mice = Object.FindObjectsOfType<MouseAgent>();
            var human = GameObject.Find("Human").transform;
            var sun = GameObject.Find("Sun").transform;
            var morningSun = sun.rotation;

            Assert.True(Engine.RunUntil(() => new[] { "Cat1", "Cat2", "Cat3" }.All(cat => Board(cat).GetFloat("Emotion") >= 0.9f), 20f));
            // A destroyed Unity object compares equal to null, so a mouse that was eaten shows up
            // as null here.
            Assert.True(Engine.RunUntil(() => mice.Any(mouse => mouse == null), 20f));
            // The home breeds mice until there are four again.
            Assert.True(Engine.RunUntil(() => Object.FindObjectsOfType<MouseAgent>().Length == 4, 10f));
            // While driving, the human is parented under the car.
            Assert.True(Engine.RunUntil(() => human.parent != null && human.parent.name == "Car", 20f));
            Assert.InRange(Singleton<DayAndNightCycle>.Instance.GetHour(), 8, 17);
            // Parking unparents the human, and only after 18:00.
            Assert.True(Engine.RunUntil(() => human.parent == null, 60f));
            Assert.True(Singleton<DayAndNightCycle>.Instance.GetHour() >= 18);
            // The clock shows the hour as two digits followed by " : ".
            Assert.Contains($"\"{Singleton<DayAndNightCycle>.Instance.GetHour():00} : ", Type("tree Canvas/Clock"));
            Assert.NotEqual(morningSun, sun.rotation);
        }

        // A click or Shift+Tab selects an agent and the menu shows its data; the speed buttons set the time
        // scale; the camera mode button makes the camera follow the selected agent, and free again.
        [Fact]
        public void LifeSim_SelectsAgents_ChangesTheGameSpeed_AndTheCameraMode()
        {
            Player.Program.Start("LifeSim");
            var camera = Camera.main;

            Type("click Cat3");
            Assert.Matches("\"Cat3 \\(Cat\\): Hunger [0-9.-]+, Emotion [0-9.]+", Type("tree Canvas/UIMenu"));
            Assert.True(GameObject.Find("Cat3").transform.Find("IndicatorRenderer").GetComponent<MeshRenderer>().enabled);
            // Shift+Tab moves the selection to Human and hides Cat3's indicator.
            Type("key LeftShift+Tab");
            Assert.Contains("\"Human (Human): Hunger", Type("tree Canvas/UIMenu"));
            Assert.False(GameObject.Find("Cat3").transform.Find("IndicatorRenderer").GetComponent<MeshRenderer>().enabled);

            Type("click QuadrupleSpeed");
            Assert.Equal(4f, Time.timeScale);
            Type("click Pause");
            Assert.Equal(0f, Time.timeScale);
            Type("click Normal");
            Assert.Equal(1f, Time.timeScale);

            Type("click CameraMode", "wait 2");
            // Human is the selected agent now, so after 2 s of following the camera is within 3
            // units of it.
            Assert.InRange(Vector3.Distance(camera.transform.position, GameObject.Find("Human").transform.position), 0f, 3f);
            Type("click CameraMode");
            Assert.True(camera.GetComponent<FlyCamera>().enabled);
            Assert.False(camera.GetComponent<CameraFollow>().enabled);
        }

        // An agent goes to the furniture of its lowest need and that need is met there; the oak tree sows oaks
        // on the fertile cells (0.5, the northern half) of the "OakSpawner" map; the sun turns.
        [Fact]
        public void LifeSimLight_NeedsSendAgentsToTheirFurniture_AndOaksGrowOnTheMap()
        {
            Player.Program.Start("LifeSimLight");
            var agent = GameObject.Find("LightDemoAgent1").transform;
            var board = agent.GetComponent<BlackBoard>();
            var furniture = new[] { ("Energy", "Bed"), ("Bladder", "WC"), ("Hunger", "Refrigerator"), ("Entertainment", "TV") };
            // The need with the lowest value is the one the agent acts on first.
            var (need, place) = furniture.OrderBy(f => board.GetFloat(f.Item1)).First();
            var target = GameObject.Find(place).transform.position;
            var sun = GameObject.Find("Sun").transform.rotation;

            Assert.True(Engine.RunUntil(() => Vector3.Distance(agent.position, target) < 1f, 10f));
            // Within 3 s of arriving, that need is filled to almost 1.
            Assert.True(Engine.RunUntil(() => board.GetFloat(need) > 0.99f, 3f));

            // Long enough for the oak tree to sow at least two oaks.
            Engine.RunFor(150f);
            var oaks = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "Oak(Clone)").ToList();
            Assert.True(oaks.Count >= 2);
            // All oaks lie inside the z band of the fertile cells.
            Assert.All(oaks, oak => Assert.InRange(oak.transform.position.z, -0.5f, 10.5f));
            Assert.NotEqual(sun, GameObject.Find("Sun").transform.rotation);
        }

        // The cube goes to the blackboard's position and takes its colour; Space sets the colour to red; the
        // changer lifts the position every second; every 1.5 s new values are written.
        [Fact]
        public void BlackboardDemo_MovesAndColoursTheCube_AndSpaceAppliesTheChange()
        {
            Player.Program.Start("BlackboardDemo");
            var cube = GameObject.Find("Cube");
            var board = cube.GetComponent<BlackBoard>();
            var written = board.GetVector3("position");

            // 1.2 s covers one lift of 0.5, and stays before the first write at 1.5 s.
            Engine.RunFor(1.2f);
            Assert.Equal(written.y + 0.5f, board.GetVector3("position").y, 3);
            Assert.InRange(Vector3.Distance(cube.transform.position, board.GetVector3("position")), 0f, 0.5f);
            Type("key Space");
            Assert.Equal(new Vector3(1f, 0f, 0f), board.GetVector3("color"));
            Assert.Equal(Color.red, cube.GetComponent<MeshRenderer>().material.color);
            // At 1.7 s the 1.5 s write has replaced the red from Space.
            Engine.RunFor(0.5f);
            Assert.NotEqual(new Vector3(1f, 0f, 0f), board.GetVector3("color"));
        }

        // The player NPC's keys make memories in NPC1 (and, for an attack, in every NPC); after the fifth attack
        // they go for the player and, entering its zone, act on what they remember of it; after 20 s they forget.
        [Fact]
        public void MemoriesDemo_NpcsActOnWhatTheyRemember_AndForgetIt()
        {
            Player.Program.Start("MemoriesDemo");
            var npc1 = GameObject.Find("NPC1").GetComponent<Renderer>();

            Assert.Contains("\"Good to see young lad! You should be new around here.\"", Type("tree"));
            Type("key Alpha2", "key Alpha1");
            Assert.Equal(Color.gray, npc1.material.color);
            // With the Alpha1 above, this is the fifth attack. Every NPC then says the line, three
            // times in all.
            Type("key Alpha1", "key Alpha1", "key Alpha1", "key Alpha1");
            Assert.Equal(3, CountOf(Type("tree"), "\"Let's kill this guy!!!\""));
            Type("wait 4");
            Assert.Contains("\"I'll kill you!\"", Type("tree"));
            // After 20 s the memory is gone, so NPC1's colour and words return to normal.
            Type("wait 20");
            Assert.Equal(Color.white, npc1.material.color);
            Assert.Contains("\"Let's not live scared, every day :)\"", Type("tree"));
        }

        /// <summary>
        /// Counts non-overlapping matches. For example, "abab" with "ab" gives (4 − 0) / 2 = 2. An
        /// empty part would divide by zero.
        /// </summary>
        private static int CountOf(string text, string part) => (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
    }
}
