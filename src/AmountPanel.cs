using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the amount field and its okay button; InventoryMenu binds the button and reads the field.
/// </summary>
public class AmountPanel : MonoBehaviour
{
    public Button okayButton;
    public InputField inputField;
}
