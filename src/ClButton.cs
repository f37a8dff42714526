/*
 * Base for list-menu buttons that pop up an action menu at the mouse. Initialize(ButtonInfo)
 * stores the info and the current menu as a ListMenu, then calls the parameterless Initialize to
 * build the actions. Subclass overrides call it first and then cast buttonInfo to their own info
 * type. ShowActionMenu stores the spawned menu on the current menu, so selecting any button in it
 * destroys that menu again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public abstract class ClButton : ClActionable, ISelectHandler {
    [SerializeField]
    protected Button button = default;
    [SerializeField]
    protected Transform buttonTransform = default;
    [SerializeField]
    protected GameObject actionMenu = default;
    [System.NonSerialized]
    protected ListMenu currentMenu = default;
    [System.NonSerialized]
    protected ButtonInfo buttonInfo = default;
    public virtual void Initialize(ButtonInfo buttonInfo) {
        this.buttonInfo = buttonInfo;
        currentMenu = buttonInfo.manager.clManager.currentMenu as ListMenu;
        Initialize();
    }
    
    /// <summary>
    /// ShowActionMenu lists this button's own actions unless a subclass returns another actionable.
    /// </summary>
    protected virtual ClActionable GetTargetActionable() {
        return this;
    }
    
    public void ShowActionMenu() {
        currentMenu.actionMenuObject = Instantiate(actionMenu, buttonInfo.manager.clManager.UIRect, false);
        var scale = buttonInfo.manager.clManager.UIRect.localScale;
        // Dividing by the UI root's scale turns screen pixels into the root's local units: at
        // scale 0.5, a mouse at (400, 300) becomes (800, 600).
        Vector2 fixedScale = new Vector2(1/scale.x, 1/scale.y);
        currentMenu.actionMenuObject.GetComponent<ButtonActionMenu>().InitializeButtonActionMenu(buttonInfo.manager, GetTargetActionable(), Vector2.Scale(Input.mousePosition, fixedScale));
    }
    
    public virtual void OnSelect(BaseEventData eventData) {
        currentMenu.DestroyActionMenu();
    }
}
