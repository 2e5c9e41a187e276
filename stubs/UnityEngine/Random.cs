// Stand-in for UnityEngine.Random (Unity engine): one seeded generator shared by the program.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random generator = new System.Random();

        internal static void Seed(int seed) => generator = new System.Random(seed);

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);

        /// <summary>An int in [min, max); min when max is not above it.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;

        public static float value => (float)generator.NextDouble();
    }
}
