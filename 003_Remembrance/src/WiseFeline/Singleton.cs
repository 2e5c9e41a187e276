using UnityEngine;
namespace CylaLor.WiseFeline {
    // The one instance of T in the loaded scenes: found on first use; a later copy destroys its object in Awake.
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {

        private static T instance;

        public static T Instance {
            get {
                if (instance == null) {
                    instance = FindObjectOfType<T>();
                }
                return instance;
            }
        }

        protected void Awake() {
            if (Instance != this) {
                Destroy(gameObject);
            }
        }
    }
}
