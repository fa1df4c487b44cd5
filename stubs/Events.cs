// Stand-in for UnityEngine.Events: persistent-free events with runtime listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    /// <summary>
    /// Empty in this stub, while Unity's UnityEventBase has RemoveAllListeners.
    /// </summary>
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
}
