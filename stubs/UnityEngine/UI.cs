// Stand-in for Unity's events and UI (UnityEngine.Events, UnityEngine.EventSystems, UnityEngine.UI), written for
// this project. UnityEvents keep and call their listeners; UI components keep the values set on them and draw
// nothing. Editor-wired ("persistent") listeners are added by code here: UnityEvent.AddPersistentListener
// (stand-in only) records the target object and method name, which a copied object's event points at the copy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        private List<KeyValuePair<Object, string>> _persistent = new List<KeyValuePair<Object, string>>();

        /// <summary>Number of persistent listeners (stand-in: those added with AddPersistentListener).</summary>
        public int GetPersistentEventCount() { return _persistent.Count; }
        public Object GetPersistentTarget(int index) { return _persistent[index].Key; }
        public string GetPersistentMethodName(int index) { return _persistent[index].Value; }

        /// <summary>Removes the listeners added by code; persistent ones stay.</summary>
        public abstract void RemoveAllListeners();

        protected void AddPersistent(Delegate call)
        {
            if (!(call.Target is Object target)) throw new ArgumentException("A persistent listener's target must be a UnityEngine.Object.");
            _persistent.Add(new KeyValuePair<Object, string>(target, call.Method.Name));
        }

        /// <summary>Calls each persistent listener's method on its live target, with the argument if it takes one.</summary>
        protected void InvokePersistent(object[] args)
        {
            foreach (var p in _persistent.ToArray())
            {
                if (!p.Key) continue;
                var methods = p.Key.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == p.Value).ToArray();
                var m1 = methods.FirstOrDefault(m => m.GetParameters().Length == args.Length)
                    ?? methods.FirstOrDefault(m => m.GetParameters().Length == 0);
                if (m1 == null) continue;
                try
                {
                    m1.Invoke(p.Key, m1.GetParameters().Length == 0 ? null : args);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException ?? e;
                }
            }
        }

        /// <summary>A new event of the same type holding the persistent listeners, targets mapped through map.</summary>
        internal UnityEventBase CopyPersistent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy._persistent = _persistent
                .Select(p => new KeyValuePair<Object, string>(map.TryGetValue(p.Key, out var t) ? t : p.Key, p.Value)).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { _calls.Add(call); }
        public void RemoveListener(UnityAction call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }

        /// <summary>Stand-in only: wires a method of a UnityEngine.Object as the editor would (kept by copies).</summary>
        public void AddPersistentListener(UnityAction call) { AddPersistent(call); }

        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (var call in _calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }

        /// <summary>Stand-in only: wires a method of a UnityEngine.Object as the editor would (kept by copies).</summary>
        public void AddPersistentListener(UnityAction<T0> call) { AddPersistent(call); }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (var call in _calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        /// <summary>The last EventSystem enabled.</summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        private void OnEnable() { current = this; }

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 scrollDelta { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }
}
