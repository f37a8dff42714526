/*
 * Base class for menu screens. Initialize stores the shared manager and the current EventSystem,
 * Update adds Tab and Shift+Tab navigation between selectables, and DestroyMenu or CloseMenu
 * remove the menu and clear clManager.currentMenu. Initialize must run before the first Update,
 * since the EventSystem field is read there.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Menu : MonoBehaviour {

    protected ShManager manager;

    EventSystem system;

    protected virtual void Update () {
        // Tab Navigation
        if (system.currentSelectedGameObject == null || !Input.GetKeyDown (KeyCode.Tab)) return;

        // Try to select selectable above or below first
        var current = system.currentSelectedGameObject.GetComponent<Selectable> ();
        if (current == null) return;

        // Shift Down
        var isShift = Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift);

        // Get next selectable
        Selectable next;
        if (isShift) {
            next = current.FindSelectableOnUp ();
        } else {
            next = current.FindSelectableOnDown ();
        }

        // If no next selectable, try to wrap to the first selectable in reverse
        if (next == null) {
            next = current;
            Selectable down;
            if (isShift) {
                while ((down = next.FindSelectableOnDown ()) != null) {
                    next = down;
                }
            } else {
                while ((down = next.FindSelectableOnUp ()) != null) {
                    next = down;
                }
            }
        }

        // Select the next one
        var inputField = next.GetComponent<InputField> ();
        // A synthetic pointer click activates the input field so it is ready for typing.
        if (inputField) {
            inputField.OnPointerClick (new PointerEventData (system));
        }
        system.SetSelectedGameObject (next.gameObject);
    }

    public virtual void Initialize (ShManager manager, params object[] args) {
        this.manager = manager;
        system = EventSystem.current;
    }

    public virtual void DestroyMenu () {
        if (manager.isClient) {
            manager.clManager.SetCursorLocked (true);
        }
        Destroy (gameObject);
        manager.clManager.currentMenu = null;
    }

    public virtual void CloseMenu () {
        DestroyMenu ();
        // Outside a client session, the main menu is shown again once this menu is gone.
        if (!manager.isClient) {
            manager.clManager.StartMainMenu ();
        }
    }

}
