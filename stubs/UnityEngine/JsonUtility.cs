// Stand-in for Unity's JsonUtility (not Unity's code): public fields through System.Text.Json.
using System.Text.Json;

namespace UnityEngine;

public static class JsonUtility
{
    static readonly JsonSerializerOptions options = new() { IncludeFields = true };
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
}
