using UnityEngine;

namespace ZALREREN
{
    // V2 の部屋：矩形と中心
    public class ZALREREN_Room
    {
        public RectInt rect;
        public Vector2Int center;
    }

    // Union-Find（Kruskal の MST 用）
    public class UF
    {
        private readonly int[] parent;

        public UF(int n)
        {
            parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
        }

        /// <summary>
        /// Path halving: each step repoints a node at its grandparent, so later lookups along the
        /// same chain get shorter.
        /// </summary>
        private int Find(int a)
        {
            while (parent[a] != a) a = parent[a] = parent[parent[a]];
            return a;
        }

        public bool Same(int a, int b) => Find(a) == Find(b);

        public void Unite(int a, int b) => parent[Find(a)] = Find(b);
    }
}
