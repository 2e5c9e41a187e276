// Stand-in for Ariadne 3D Dungeon Maker (Explorers Lab): the facing of a dungeon cell, as the map data names it.
namespace Ariadne
{
    public enum DungeonDir
    {
        North,
        East,
        South,
        West,
    }
}
