using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace CylaLor.WiseFeline {
    // Something an agent's Brain can do. An action with targets is scored for each of them; one with none (unless it
    // needs one) is scored once for the agent itself. OnInitialized runs once, OnStart when the Brain chooses it,
    // OnUpdate each frame while it runs, OnFinish when it succeeds, fails or gives way to a better action.
    public abstract class ActionBase : ScriptableObject {

        [Tooltip("Multiplies the product of the considerations")]
        public float weight = 1f;
        public List<ConsiderationBase> considerations = new List<ConsiderationBase>();

        private readonly List<Component> targets = new List<Component>();
        private bool running;

        protected Brain Brain { get; private set; }

        public Component ChosenTarget { get; private set; }

        // True for actions that only make sense with a target they found.
        protected virtual bool NeedsTarget => false;

        internal void Initialize(Brain brain) {
            Brain = brain;
            for (var i = 0; i < considerations.Count; i++) {
                considerations[i] = Instantiate(considerations[i]);
                considerations[i].Initialize(brain);
            }
            OnInitialized();
        }

        internal float Evaluate(out Component bestTarget) {
            targets.Clear();
            UpdateTargets();
            if (targets.Count == 0 && NeedsTarget == false) {
                targets.Add(Brain);
            }
            bestTarget = null;
            var bestScore = 0f;
            foreach (var target in targets) {
                var score = weight;
                foreach (var consideration in considerations) {
                    score *= consideration.Score(target);
                }
                if (score > bestScore) {
                    bestScore = score;
                    bestTarget = target;
                }
            }
            return bestScore;
        }

        internal void Begin(Component target) {
            ChosenTarget = target;
            running = true;
            OnStart();
        }

        internal void Tick() {
            if (running) {
                OnUpdate();
            }
        }

        internal void Finish() {
            if (running == false) {
                return;
            }
            running = false;
            OnFinish();
        }

        protected virtual void OnInitialized() {
        }

        protected virtual void OnStart() {
        }

        protected virtual void OnUpdate() {
        }

        protected virtual void OnFinish() {
        }

        protected virtual void UpdateTargets() {
        }

        protected void AddTarget(Component target) {
            targets.Add(target);
        }

        // The objects with one of the tags within radius of the agent, nearest first, the agent itself left out.
        protected IEnumerable<GameObject> FindWithTags(string[] tags, float radius) {
            var position = Brain.transform.position;
            return tags.SelectMany(GameObject.FindGameObjectsWithTag).Distinct()
                .Where(go => go != Brain.gameObject && (go.transform.position - position).sqrMagnitude <= radius * radius)
                .OrderBy(go => (go.transform.position - position).sqrMagnitude);
        }

        protected void ActionSucceeded() {
            Brain.EndAction(this);
        }

        protected void ActionFailed() {
            Brain.EndAction(this);
        }
    }
}
