/*
 * Keeps every value boxed in one dictionary keyed only by string, so a key holds a single value
 * whatever its type: each typed setter overwrites the entry and each typed getter reads it back
 * through Get.
 */
using System.Collections.Generic;
using UnityEngine;
namespace CylaLor.WiseFeline.BlackBoards {
    // An agent's values by key, each of one type. A key never set reads as its type's default.
    public class BlackBoard : MonoBehaviour {

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public float GetFloat(string key) => Get<float>(key);
        public void SetFloat(string key, float value) => values[key] = value;
        public int GetInt(string key) => Get<int>(key);
        public void SetInt(string key, int value) => values[key] = value;
        public bool GetBool(string key) => Get<bool>(key);
        public void SetBool(string key, bool value) => values[key] = value;
        public Vector3 GetVector3(string key) => Get<Vector3>(key);
        public void SetVector3(string key, Vector3 value) => values[key] = value;
        public GameObject GetGameObject(string key) => Get<GameObject>(key);
        public void SetGameObject(string key, GameObject value) => values[key] = value;

        private T Get<T>(string key) {
            // A key stored under another type also reads as default. For example, after
            // SetFloat("energy", 0.5f), GetInt("energy") returns 0 because the boxed float is not
            // an int.
            return values.TryGetValue(key, out var value) && value is T typed ? typed : default;
        }
    }
}
