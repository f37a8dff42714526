using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the server's answer to a function key until the server closes it.
/// </summary>
public class FunctionMenu : MonoBehaviour
{
    [SerializeField]
    private Text functionText;

    public void SetText(string text)
    {
        functionText.text = text;
    }
}
