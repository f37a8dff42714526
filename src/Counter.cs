using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the count the server sends, such as the players left in a mission.
/// </summary>
public class Counter : MonoBehaviour
{
    [SerializeField]
    private Text counterText;

    public void UpdateCount(int count)
    {
        counterText.text = count.ToString();
    }
}
