// Stand-in for Unity's ScriptableObject (not Unity's code): a plain asset created in code, kept findable like a loaded asset.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            Engine.Assets.Add(instance);
            // Unity sends Awake and OnEnable to a new scriptable object.
            foreach (var message in new[] { "Awake", "OnEnable" })
                for (var t = type; t != null && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    var method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method == null) continue;
                    try { method.Invoke(instance, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    break;
                }
            return instance;
        }
    }
}
