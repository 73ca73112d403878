/*
 * Provides an extension that adds a persistent listener to a UnityEvent by writing directly into
 * the event's persistent call list.
 */
using UnityEngine;
using UnityEngine.Events;

namespace CertainHallowedConcepts
{
    public static class Utils
    {
        /// <summary>
        /// The call is stored by target, type name and method name with no arguments, so
        /// action.Target must be a UnityEngine.Object or m_Target becomes null.
        /// </summary>
        public static void AddPersistentListener(this UnityEvent unityEvent, UnityAction action)
        {
            unityEvent.m_PersistentCalls.AddListener(new PersistentCall
            {
                m_Target = action.Target as Object,
                m_TargetAssemblyTypeName = UnityEventTools.TidyAssemblyTypeName(action.Method.DeclaringType.AssemblyQualifiedName),
                m_MethodName = action.Method.Name,
                m_CallState = UnityEventCallState.EditorAndRuntime,
                m_Mode = PersistentListenerMode.Void
            });
        }
    }
}
