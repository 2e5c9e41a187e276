// Stand-in for UnityEngine.Screen (Unity engine): the size of the window the program would draw in.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }
}
