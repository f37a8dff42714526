/*
 * Base for menus made of a button list. CreateButton instantiates the prefab under the info's
 * parent and tracks it, and Refill clears and then fills with the same arguments. Initialize does
 * a first unfiltered fill after the base setup, and any open action menu is destroyed with the
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class ListMenu : Menu
{
    [SerializeField]
    protected RectTransform contentPanel;
    [SerializeField]
    protected GameObject button;
    [System.NonSerialized]
    public GameObject actionMenuObject;

    public abstract void FillButtons(params object[] args);

    protected List<ClButton> buttonList = new List<ClButton>();

    protected void CreateButton(ButtonInfo buttonInfo)
    {
        GameObject buttonObject = Instantiate(button, buttonInfo.parent, false);
        ClButton clButton = buttonObject.GetComponent<ClButton>();
        buttonList.Add(clButton);
        clButton.Initialize(buttonInfo);
    }

    public void Refill(params object[] args)
    {
        ClearButtons(args);
        FillButtons(args);
    }

    public virtual void ClearButtons(params object[] args)
    {
        foreach (ClButton button in buttonList)
        {
            Destroy(button.gameObject);
        }
        buttonList.Clear();
    }

    public override void Initialize(ShManager manager, params object[] args)
    {
        base.Initialize(manager, args);
        // Called with no arguments, so subclasses see an empty args array and fill everything.
        FillButtons();
    }

    public void DestroyActionMenu()
    {
        if (actionMenuObject)
        {
            Destroy(actionMenuObject);
            actionMenuObject = null;
        }
    }

    private void OnDestroy()
    {
        DestroyActionMenu();
    }
}
