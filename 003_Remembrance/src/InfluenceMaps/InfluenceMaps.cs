using System.Linq;
using UnityEngine;
namespace CylaLor.WiseFeline.InfluenceMaps {
    public enum SearchCondition { Equals }

    // The scene's influence maps (its children), by name.
    public class InfluenceMapCollection : Singleton<InfluenceMapCollection> {

        public InfluenceMapComponentBase GetMap(string mapName) {
            return GetComponentsInChildren<InfluenceMapComponentBase>().FirstOrDefault(map => map.mapName == mapName);
        }
    }

    // A grid of values on the ground (x, z), from the object's position, cellSize metres a cell; values row by row.
    public class InfluenceMapComponentBase : MonoBehaviour {

        public string mapName;
        public int width = 10;
        public int height = 10;
        public float cellSize = 1f;
        public float[] values = new float[0];

        public Vector2Int WorldToMapPosition(Vector3 position) {
            var local = position - transform.position;
            return new Vector2Int(Mathf.FloorToInt(local.x / cellSize), Mathf.FloorToInt(local.z / cellSize));
        }

        public Vector3 MapToWorldPosition(int x, int y) {
            return transform.position + new Vector3((x + 0.5f) * cellSize, 0f, (y + 0.5f) * cellSize);
        }

        // Looks through the cells within radius cells of start, from a random one on, for a value that meets the condition.
        public bool SearchForValueWithRandomStartingPoint(float value, SearchCondition condition, Vector2Int start, int radius, out Vector2Int found) {
            var side = radius * 2 + 1;
            var first = Random.Range(0, side * side);
            for (var i = 0; i < side * side; i++) {
                var n = (first + i) % (side * side);
                var cell = new Vector2Int(start.x - radius + n % side, start.y - radius + n / side);
                if (cell.x < 0 || cell.y < 0 || cell.x >= width || cell.y >= height) {
                    continue;
                }
                if (condition == SearchCondition.Equals && Mathf.Approximately(values[cell.y * width + cell.x], value)) {
                    found = cell;
                    return true;
                }
            }
            found = default;
            return false;
        }
    }
}
