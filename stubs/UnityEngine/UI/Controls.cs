// Stand-in of Unity UI controls: events and buttons that hold their listeners; a click is Invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray())
                call();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg)
        {
            foreach (UnityAction<T0> call in m_calls.ToArray())
                call(arg);
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
