/*
 * Removes its own object lifetime seconds after it wakes; lifetime comes from serialized data.
 */
using UnityEngine;
using UnityEngine.UI;

public class Message : MonoBehaviour {

    public Transform messageTransform;
    public Text messageText;

    [SerializeField] protected float lifetime;

    void Awake () {
        Destroy (gameObject, lifetime);
    }
}
