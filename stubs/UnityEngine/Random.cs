// Stand-in for Unity's Random (not Unity's code): a seeded System.Random.
namespace UnityEngine;

public static class Random
{
    static System.Random source = new(1);
    public static void InitState(int seed) => source = new System.Random(seed);
    public static float value => (float)source.NextDouble();
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : source.Next(minInclusive, maxExclusive);
}
