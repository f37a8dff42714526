using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One map legend entry; ClManager.AddIcon sets its sprite and location name.
/// </summary>
public class Icon : MonoBehaviour
{
    public Image iconImage;
    public Text locationText;
}
