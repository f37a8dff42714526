using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lists a target's actions whose test passes, one button each. A click runs the action and
/// closes the menu.
/// </summary>
public abstract class ActionMenu : MonoBehaviour
{
    [SerializeField]
    protected RectTransform buttonPanel;
    [SerializeField]
    protected GameObject actionButton;

    protected ShManager manager;

    protected abstract void CloseActionMenu();

    protected void InitializeActionMenu(ShManager manager, ClActionable actionable)
    {
        this.manager = manager;

        foreach (Action action in actionable.actions)
        {
            if (action.testMethod())
            {
                GameObject buttonObject = Instantiate(actionButton, buttonPanel, false);
                // The object name drops the spaces, so one word finds it.
                buttonObject.name = action.name.Replace(" ", string.Empty);
                buttonObject.GetComponentInChildren<Text>().text = action.name;
                ActionDelegate actionMethod = action.actionMethod;
                buttonObject.GetComponent<Button>().onClick.AddListener(() => RunAction(actionMethod));
            }
        }
    }

    private void RunAction(ActionDelegate actionMethod)
    {
        actionMethod();
        CloseActionMenu();
    }
}
