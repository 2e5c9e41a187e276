// Stand-in for Exoa Home Designer (Unity Asset Store package), its building parts and floor-map data: the components
// hold the parts and the data a scene gives them; nothing is generated or drawn.
using System.Collections.Generic;
using System.Linq;
using Exoa.Designer.DataModel;
using UnityEngine;

namespace Exoa.Designer
{
    /// <summary>One floor of the plan: its level data and the grid it is drawn on.</summary>
    public class FloorController : MonoBehaviour
    {
        public FloorMapLevel LevelData { get; set; }

        /// <summary>The grid on this object or under it.</summary>
        public Grid GetGrid() => GetComponentInChildren<Grid>(true);
    }

    /// <summary>The drawing grid: a normalized position (0..1 on each side) lies on the grid object's unit square, so
    /// the object's position, rotation and scale place and size the plan.</summary>
    public class Grid : MonoBehaviour
    {
        public Vector3 GetWorldPosition(Vector2 normalizedPosition) =>
            transform.TransformPoint(new Vector3(normalizedPosition.x - 0.5f, 0f, normalizedPosition.y - 0.5f));
    }

    /// <summary>A door, window or opening in a wall, with the meshes of its parts.</summary>
    public class ProceduralOpening : MonoBehaviour
    {
        public float width;
        public FloorMapItemType type;
        public MeshFilter doorMf;
        public MeshFilter glassMf;
        public MeshFilter handleMf;
    }

    public class ProceduralRoofTop : MonoBehaviour
    {
        public MeshFilter roofMf;
    }

    public class BuildingMaterialController : MonoBehaviour
    {
        public Renderer roof;
    }

    public class ProceduralRoom : MonoBehaviour
    {
        public MeshFilter ceiling;
        public MeshFilter roomBox;
    }

    /// <summary>The ground outside the rooms.</summary>
    public class ProceduralOutside : MonoBehaviour { }

    /// <summary>A popup that sits in the scene from the start, hidden until Show (its CanvasGroup hides it).</summary>
    public class BaseStaticPopup : MonoBehaviour
    {
        protected virtual void Awake() => SetShown(false);

        public void Show() => SetShown(true);

        private void SetShown(bool shown)
        {
            var group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
            group.alpha = shown ? 1f : 0f;
            group.interactable = shown;
            group.blocksRaycasts = shown;
        }
    }
}

namespace Exoa.Designer.DataModel
{
    /// <summary>The kinds of plan items, one for each of the designer's drawing tools.</summary>
    public enum FloorMapItemType { Room, Door, Window, Opening, Outside }

    [System.Serializable]
    public class FloorMapItem
    {
        public FloorMapItemType type;
        public float width;
        /// <summary>Per wall segment: where the item sits on the grid (x, y in 0..1) and the wall direction.</summary>
        public List<Vector3> normalizedPositions;
        public List<Vector3> directions;

        /// <summary>The item's type: the item holds it, so the argument is not needed here.</summary>
        public FloorMapItemType GetItemType(object settings) => type;
    }

    [System.Serializable]
    public struct FloorMapLevel
    {
        public List<FloorMapItem> spaces;

        /// <summary>The doors, windows and openings among the spaces.</summary>
        public List<FloorMapItem> GetAllOpeningSpaces() => (spaces ?? new List<FloorMapItem>())
            .Where(s => s.type is FloorMapItemType.Door or FloorMapItemType.Window or FloorMapItemType.Opening)
            .ToList();
    }
}
