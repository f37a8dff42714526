// A stand-in for the Unity engine: UI components, events and the event system keep their values;
// the console shows texts ("screen") and fills input fields ("type").
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
                call();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentInputModule = eventSystem;
        }

        internal EventSystem currentInputModule;
        public GameObject selectedObject => currentInputModule != null ? currentInputModule.currentSelectedGameObject : null;
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position;
    }

    public class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        [NonSerialized] GameObject selected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => selected ? selected : null;

        protected void OnEnable()
        {
            current = this;
        }

        protected void OnDisable()
        {
            if (current == this)
                current = null;
        }

        // Deselects the old object and selects the new one, telling their handlers.
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == this.selected)
                return;
            var data = new BaseEventData(this);
            if (this.selected)
                foreach (IDeselectHandler handler in this.selected.GetComponents<IDeselectHandler>())
                    handler.OnDeselect(data);
            this.selected = selected;
            if (selected)
                foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>())
                    handler.OnSelect(data);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = string.Empty;

        public int fontSize = 14;
        public bool supportRichText = true;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public float fillAmount = 1;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] bool m_Interactable = true;

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public bool IsInteractable() => m_Interactable && isActiveAndEnabled;

        public virtual void Select()
        {
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        public Selectable FindSelectableOnUp() => FindSelectable(transform.rotation * Vector3.up);

        public Selectable FindSelectableOnDown() => FindSelectable(transform.rotation * Vector3.down);

        public Selectable FindSelectableOnLeft() => FindSelectable(transform.rotation * Vector3.left);

        public Selectable FindSelectableOnRight() => FindSelectable(transform.rotation * Vector3.right);

        // Unity's automatic navigation: the active interactable selectable that lies most nearly in
        // the direction, nearer ones scoring higher.
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 from = transform.position;
            float best = float.NegativeInfinity;
            Selectable bestPick = null;
            foreach (Selectable s in FindObjectsOfType<Selectable>())
            {
                if (s == this || !s.IsInteractable())
                    continue;
                Vector3 v = s.transform.position - from;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0)
                    continue;
                float score = dot / v.sqrMagnitude;
                if (score > best)
                {
                    best = score;
                    bestPick = s;
                }
            }
            return bestPick;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && IsInteractable())
                onClick.Invoke();
        }

        bool IsActive() => isActiveAndEnabled;

        // A click or submit presses the button ("send OBJECT OnSubmit" from the console).
        public virtual void OnPointerClick(PointerEventData eventData) => Press();

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] bool m_IsOn = true;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData) => isOn = !isOn;

        public virtual void OnSubmit(BaseEventData eventData) => isOn = !isOn;
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        [SerializeField] string m_Text = string.Empty;
        [NonSerialized] bool m_Focused;

        public int characterLimit;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();

        public string text
        {
            get => m_Text;
            set
            {
                value = value ?? string.Empty;
                if (characterLimit > 0 && value.Length > characterLimit)
                    value = value.Substring(0, characterLimit);
                if (m_Text == value)
                    return;
                m_Text = value;
                onValueChanged.Invoke(value);
            }
        }

        public bool isFocused => m_Focused;

        public void ActivateInputField() => m_Focused = true;

        public void DeactivateInputField() => m_Focused = false;

        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();

        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public Vector3[] corners => (Vector3[])m_Corners.Clone();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            m_Corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // There is no baked mesh: every path is the straight line between the points.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
