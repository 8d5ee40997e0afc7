// Stand-in for the Unity engine: Random (the engine's own, one shared generator).
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random s_Random = new System.Random();

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (float)(s_Random.Next(0x1000001) / (double)0x1000000);

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [minInclusive, maxExclusive); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? s_Random.Next(minInclusive, maxExclusive) : minInclusive;

        /// <summary>A point inside the unit sphere, uniformly distributed.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 p;
                do
                    p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                while (p.sqrMagnitude > 1f);
                return p;
            }
        }
    }
}
