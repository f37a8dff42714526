/*
 * Shows one vote for manager.voteTime seconds. One coroutine counts down and destroys the panel at
 * the deadline, while another waits for PageUp to send a yes vote or PageDown to dismiss the
 * panel. UpdateResult shows a count such as 3 player(s).
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class VotePanel : MonoBehaviour {

    ShManager manager;

    [SerializeField] protected Text voteText;
    [SerializeField] protected Text timerText;
    [SerializeField] protected Text resultText;

    protected float timeOut;

    public virtual void Initialize (ShManager manager, int ID) {
        this.manager = manager;
        timeOut = Time.time + manager.voteTime;
        StartCoroutine (UpdateTimer ());
        StartCoroutine (GetVote ());
    }

    public IEnumerator GetVote () {
        while (true) {
            // Yields before checking, so keys pressed in the frame of Initialize are ignored.
            // After one yes vote the loop ends, and no further votes are sent.
            yield return null;
            if (Input.GetKeyDown (KeyCode.PageUp)) {
                manager.clManager.SendToServer (Channel.Reliable, (byte) Packets.VoteYes);
                voteText.color = Color.green;
                break;
            }
            if (Input.GetKeyDown (KeyCode.PageDown)) {
                Destroy (gameObject);
                break;
            }
        }
    }

    IEnumerator UpdateTimer () {
        var delay = new WaitForSeconds (1);
        while (Time.time < timeOut) {
            // Truncates the time left; for example, 4.7 seconds left shows 4.
            timerText.text = ((int) (timeOut - Time.time)).ToString ();
            yield return delay;
        }
        Destroy (gameObject);
    }

    public void UpdateResult (int result) {
        resultText.text = result.ToString () + " player(s)";
    }

}
