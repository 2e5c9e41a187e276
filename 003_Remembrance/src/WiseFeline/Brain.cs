using System.Collections.Generic;
using UnityEngine;
namespace CylaLor.WiseFeline {
    // An agent's utility AI. Each action is scored, for each of its targets, by the product of its considerations
    // (each 0..1) times its weight; the best one runs (OnStart, then OnUpdate each frame) until it succeeds or fails.
    // An idle brain thinks again every thinkInterval seconds; Think() scores at once and switches to a better action.
    public class Brain : MonoBehaviour {

        [Tooltip("Seconds between two thoughts while no action runs")]
        public float thinkInterval = 0.5f;
        public List<ActionBase> actions = new List<ActionBase>();

        private float nextThinkTime;
        private bool thinking;
        private bool thinkRequested;

        public ActionBase CurrentAction { get; private set; }

        private void Awake() {
            for (var i = 0; i < actions.Count; i++) {
                actions[i] = Instantiate(actions[i]);
                actions[i].Initialize(this);
            }
        }

        private void Update() {
            CurrentAction?.Tick();
            if (thinkRequested || CurrentAction == null && Time.time >= nextThinkTime) {
                Think();
            }
        }

        public void Think() {
            if (thinking) {
                thinkRequested = true;
                return;
            }
            thinking = true;
            thinkRequested = false;
            nextThinkTime = Time.time + thinkInterval;
            try {
                ActionBase best = null;
                Component bestTarget = null;
                float bestScore = 0f, currentScore = 0f;
                foreach (var action in actions) {
                    var score = action.Evaluate(out var target);
                    if (action == CurrentAction) {
                        currentScore = score;
                    }
                    if (score > bestScore) {
                        best = action;
                        bestTarget = target;
                        bestScore = score;
                    }
                }
                if (best == null || best == CurrentAction || CurrentAction != null && currentScore >= bestScore) {
                    return;
                }
                CurrentAction?.Finish();
                CurrentAction = best;
                best.Begin(bestTarget);
            } finally {
                thinking = false;
            }
        }

        internal void EndAction(ActionBase action) {
            if (action != CurrentAction) {
                return;
            }
            CurrentAction = null;
            action.Finish();
            nextThinkTime = Time.time;
        }
    }
}
