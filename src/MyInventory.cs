/*
 * Holds references to the weight text and inventory panel for other code.
 */
using UnityEngine;
using UnityEngine.UI;

public class MyInventory : MonoBehaviour {

    // Interface
    public Text weightText;

    public RectTransform myInventoryPanel;

}
