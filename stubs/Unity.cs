// Stands in for the Unity engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only checks for null, while Unity's bool conversion is also false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
    }

    public class GameObject : Object
    {
        public Transform transform = new();
        List<Component> components = new();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            foreach (var message in new[] { "Awake", "OnEnable", "Start" })
            {
                // Awake, OnEnable and Start all run at once, and only if they are non-public.
                // Unity calls them whatever their access and delays Start until just before the
                // object's first update.
                typeof(T).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) where T : Component => (component = GetComponent<T>()) != null;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public class Transform
    {
        public Vector3 position, forward = new(0, 0, 1);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public enum UnityEventCallState { EditorAndRuntime }

    public enum PersistentListenerMode { Void }

    public class PersistentCall
    {
        public Object m_Target;
        public string m_TargetAssemblyTypeName, m_MethodName;
        public UnityEventCallState m_CallState;
        public PersistentListenerMode m_Mode;
    }

    public class PersistentCallGroup : List<PersistentCall>
    {
        public void AddListener(PersistentCall call) => Add(call);
    }

    public class UnityEvent
    {
        public PersistentCallGroup m_PersistentCalls = new();

        public void Invoke()
        {
            foreach (var call in m_PersistentCalls)
            {
                Type.GetType(call.m_TargetAssemblyTypeName).GetMethod(call.m_MethodName, Type.EmptyTypes).Invoke(call.m_Target, null);
            }
        }
    }

    public static class UnityEventTools
    {
        public static string TidyAssemblyTypeName(string assemblyTypeName) => string.Join(",", assemblyTypeName.Split(',').Take(2));
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static Dictionary<object, Object> assets = new();
        public static T LoadAssetAsync<T>(object key) where T : Object => (T)assets[key];
        public static T WaitForCompletion<T>(this T asset) where T : Object => asset;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
    }
}
