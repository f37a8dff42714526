// A stand-in for the Unity engine: UI components, events and the event system keep their values;
// the console shows texts ("screen") and fills input fields ("type").
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
                call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface ISelectHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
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

        // Selects the object and tells its select handlers.
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == this.selected)
                return;
            // Only the new selection is told; Unity would also send OnDeselect to the object that
            // loses the selection.
            var data = new BaseEventData(this);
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
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = string.Empty;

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
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Selectable : UIBehaviour, ISelectHandler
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

        public Selectable FindSelectableOnUp() => FindSelectable(transform.rotation * Vector3.up);

        public Selectable FindSelectableOnDown() => FindSelectable(transform.rotation * Vector3.down);

        // Unity's automatic navigation: the active interactable selectable that lies most nearly in
        // the direction, nearer ones scoring higher.
        Selectable FindSelectable(Vector3 dir)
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

        // A click presses the button; from the console: send OBJECT OnPointerClick.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable())
                onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        public bool isOn = true;

        // A click flips it; from the console: send OBJECT OnPointerClick.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Only the field flips here, whereas setting isOn in Unity also invokes the toggle's
            // onValueChanged event.
            if (IsInteractable())
                isOn = !isOn;
        }
    }

    public class InputField : Selectable
    {
        [SerializeField] string m_Text = string.Empty;

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        // A click selects the field for typing.
        public virtual void OnPointerClick(PointerEventData eventData) => Select();
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = Math.Min(results.Length, m_Corners.Length);
            Array.Copy(m_Corners, results, count);
            return count;
        }
    }

    public static class NavMesh
    {
        // There is no baked mesh: every path is the straight line between the points.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { sourcePosition, targetPosition };
            return true;
        }
    }
}
