// Stand-in for the Unity engine API: the EventSystem keeps the selection and sends select / deselect / move / submit /
// cancel to the handlers on objects; there is no raycasting, so pointer events come only from the host's clicks.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
        Drag = 5,
        Drop = 6,
        Scroll = 7,
        UpdateSelected = 8,
        Select = 9,
        Deselect = 10,
        Move = 11,
        InitializePotentialDrag = 12,
        BeginDrag = 13,
        EndDrag = 14,
        Submit = 15,
        Cancel = 16
    }

    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    /// <summary>
    /// Declares no OnPointerExit method, unlike Unity; the pointer down and up interfaces below are
    /// likewise empty, so nothing here can call those handlers.
    /// </summary>
    public interface IPointerExitHandler : IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { }
    public interface IPointerUpHandler : IEventSystemHandler { }

    /// <summary>
    /// Has no Use method, unlike Unity, where AbstractEventData.Use sets m_Used. Nothing in this
    /// stub sets it, so used stays false and the move and submit senders below always report the
    /// event as unused.
    /// </summary>
    public abstract class AbstractEventData
    {
        protected bool m_Used;

        public virtual bool used => m_Used;
        public virtual void Reset() => m_Used = false;
    }

    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }

        public GameObject selectedObject
        {
            get => m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null;
            set
            {
                if (m_EventSystem != null)
                {
                    m_EventSystem.SetSelectedGameObject(value, this);
                }
            }
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public static class ExecuteEvents
    {
        public static Action<ISelectHandler, BaseEventData> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static Action<IDeselectHandler, BaseEventData> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static Action<ISubmitHandler, BaseEventData> submitHandler { get; } = (h, d) => h.OnSubmit(d);
        public static Action<ICancelHandler, BaseEventData> cancelHandler { get; } = (h, d) => h.OnCancel(d);
        public static Action<IMoveHandler, BaseEventData> moveHandler { get; } = (h, d) => h.OnMove((AxisEventData)d);
        public static Action<IPointerClickHandler, BaseEventData> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);

        public static bool Execute<T>(GameObject target, BaseEventData eventData, Action<T, BaseEventData> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy)
            {
                return false;
            }

            var handlers = new List<T>();
            foreach (T handler in target.GetComponents<T>())
            {
                if (!(handler is Behaviour behaviour) || behaviour.isActiveAndEnabled)
                {
                    handlers.Add(handler);
                }
            }

            foreach (T handler in handlers)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            return handlers.Count > 0;
        }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();
        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        public static EventSystem current
        {
            get
            {
                m_EventSystems.RemoveAll(e => e == null);
                return m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            }
            set
            {
                int index = m_EventSystems.IndexOf(value);
                if (index > 0)
                {
                    m_EventSystems.RemoveAt(index);
                    m_EventSystems.Insert(0, value);
                }
                else if (index < 0)
                {
                    Debug.LogError("Failed setting EventSystem.current to unknown EventSystem " + value);
                }
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>
        /// Internal in this stub, unlike Unity, where the overload taking event data is public.
        /// </summary>
        internal void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                {
                    return;
                }

                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!m_EventSystems.Contains(this))
            {
                m_EventSystems.Add(this);
            }
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }

        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }

            BaseInputModule module = GetComponent<BaseInputModule>();
            if (module != null && module.isActiveAndEnabled)
            {
                module.Process();
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();
    }

    public abstract class PointerInputModule : BaseInputModule { }

    public class StandaloneInputModule : PointerInputModule
    {
        private bool m_Activated;

        protected override void OnDisable()
        {
            m_Activated = false;
            base.OnDisable();
        }

        /// <summary>
        /// Sends no update-selected or pointer events, unlike Unity's StandaloneInputModule, which
        /// also processes mouse and touch input and sends UpdateSelected first.
        /// </summary>
        public override void Process()
        {
            EventSystem system = eventSystem;
            if (system == null)
            {
                return;
            }

            if (!m_Activated)
            {
                m_Activated = true;
                GameObject toSelect = system.currentSelectedGameObject;
                if (toSelect == null)
                {
                    toSelect = system.firstSelectedGameObject;
                }

                system.SetSelectedGameObject(toSelect, new BaseEventData(system));
            }

            if (!system.sendNavigationEvents)
            {
                return;
            }

            if (!SendMoveEventToSelectedObject(system))
            {
                SendSubmitEventToSelectedObject(system);
            }
        }

        private static bool SendMoveEventToSelectedObject(EventSystem system)
        {
            // Reads only the key-down state of the arrow keys, unlike Unity, which reads the
            // Horizontal and Vertical input axes with a repeat delay.
            float x = (Input.GetKeyDown(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKeyDown(KeyCode.LeftArrow) ? 1f : 0f);
            float y = (Input.GetKeyDown(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKeyDown(KeyCode.DownArrow) ? 1f : 0f);
            if (x == 0f && y == 0f)
            {
                return false;
            }

            if (system.currentSelectedGameObject == null && system.firstSelectedGameObject != null)
            {
                system.SetSelectedGameObject(system.firstSelectedGameObject, new BaseEventData(system));
                return true;
            }

            var axisEventData = new AxisEventData(system) { moveVector = new Vector2(x, y) };
            axisEventData.moveDir = Mathf.Abs(x) > Mathf.Abs(y) ? (x > 0f ? MoveDirection.Right : MoveDirection.Left) : (y > 0f ? MoveDirection.Up : MoveDirection.Down);
            ExecuteEvents.Execute(system.currentSelectedGameObject, axisEventData, ExecuteEvents.moveHandler);
            return axisEventData.used;
        }

        private static bool SendSubmitEventToSelectedObject(EventSystem system)
        {
            GameObject selected = system.currentSelectedGameObject;
            if (selected == null)
            {
                return false;
            }

            var data = new BaseEventData(system);
            // Checks fixed keys, unlike Unity, which reads the Submit and Cancel input buttons.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                ExecuteEvents.Execute(selected, data, ExecuteEvents.submitHandler);
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ExecuteEvents.Execute(selected, data, ExecuteEvents.cancelHandler);
            }

            return data.used;
        }
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, ISelectHandler, IDeselectHandler, IMoveHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> m_Delegates;

        public List<Entry> triggers
        {
            get => m_Delegates ??= new List<Entry>();
            set => m_Delegates = value;
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry != null && entry.eventID == id && entry.callback != null)
                {
                    entry.callback.Invoke(eventData);
                }
            }
        }

        /// <summary>
        /// No OnPointerExit, OnPointerDown, OnPointerUp, drag, drop or scroll methods follow,
        /// unlike Unity's EventTrigger, so entries with those event types never run here.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);
        public virtual void OnDeselect(BaseEventData eventData) => Execute(EventTriggerType.Deselect, eventData);
        public virtual void OnMove(AxisEventData eventData) => Execute(EventTriggerType.Move, eventData);
        public virtual void OnSubmit(BaseEventData eventData) => Execute(EventTriggerType.Submit, eventData);
        public virtual void OnCancel(BaseEventData eventData) => Execute(EventTriggerType.Cancel, eventData);
    }
}
