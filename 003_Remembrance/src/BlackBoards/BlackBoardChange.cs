using System;
using UnityEngine;
namespace CylaLor.WiseFeline.BlackBoards {
    public enum BlackBoardValueType { Float, Int, Bool, Vector3, GameObject }

    // One change of one typed key: sets its value, or adds to it (numbers and vectors); floats are kept within min..max.
    [Serializable]
    public class BlackBoardChange {
        public string key;
        public BlackBoardValueType type;
        public bool addInsteadOfSet;
        public float floatValue;
        public int intValue;
        public bool boolValue;
        public Vector3 vector3Value;
        public GameObject gameObjectValue;
        public float min = float.NegativeInfinity;
        public float max = float.PositiveInfinity;

        public void ApplyToBlackboard(BlackBoard blackboard) {
            switch (type) {
                case BlackBoardValueType.Float:
                    var value = addInsteadOfSet ? blackboard.GetFloat(key) + floatValue : floatValue;
                    blackboard.SetFloat(key, Mathf.Clamp(value, min, max));
                    break;
                case BlackBoardValueType.Int:
                    blackboard.SetInt(key, addInsteadOfSet ? blackboard.GetInt(key) + intValue : intValue);
                    break;
                case BlackBoardValueType.Bool:
                    blackboard.SetBool(key, boolValue);
                    break;
                case BlackBoardValueType.Vector3:
                    blackboard.SetVector3(key, addInsteadOfSet ? blackboard.GetVector3(key) + vector3Value : vector3Value);
                    break;
                case BlackBoardValueType.GameObject:
                    blackboard.SetGameObject(key, gameObjectValue);
                    break;
            }
        }
    }

    // Applies a change over time: delay seconds after its first Update, then again every interval seconds
    // (an interval of 0 applies it once). Update returns true once a change that does not repeat is done.
    [Serializable]
    public class BlackBoardChangeer {
        public BlackBoardChange change;
        public float delay;
        public float interval;

        private float nextTime = -1f;
        private bool done;

        public bool Update(BlackBoard blackboard) {
            if (nextTime < 0f) {
                nextTime = Time.time + delay;
            }
            if (done || Time.time < nextTime) {
                return done;
            }
            change.ApplyToBlackboard(blackboard);
            if (interval > 0f) {
                nextTime += interval;
            } else {
                done = true;
            }
            return done;
        }

        public void Reset() {
            nextTime = -1f;
            done = false;
        }
    }
}
