using CylaLor.WiseFeline.BlackBoards;
using UnityEngine;
namespace CylaLor.WiseFeline {
    // Scores an action for one target, from 0 to 1. Unless a subclass says otherwise, it reads the agent's blackboard
    // value under key (a float, or a bool as 0 or 1) and places it between min and max; inverse scores 1 - that,
    // for needs that press harder as their value falls.
    public class ConsiderationBase : ScriptableObject {

        [Tooltip("The agent's blackboard key that this consideration reads")]
        public string key;
        public float min = 0f;
        public float max = 1f;
        public bool inverse;

        protected Brain Brain { get; private set; }

        internal void Initialize(Brain brain) {
            Brain = brain;
        }

        internal float Score(Component target) {
            var value = Mathf.Clamp01(GetValue(target));
            return inverse ? 1f - value : value;
        }

        protected virtual float GetValue(Component target) {
            var blackboard = Brain.GetComponent<BlackBoard>();
            return Mathf.InverseLerp(min, max, blackboard.GetBool(key) ? 1f : blackboard.GetFloat(key));
        }
    }
}
