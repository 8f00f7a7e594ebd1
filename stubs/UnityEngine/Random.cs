// Stand-in for Unity's Random (not Unity's code): a seeded System.Random.
namespace UnityEngine;

public static class Random
{
    static readonly System.Random source = new(1);
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : source.Next(minInclusive, maxExclusive);
}
