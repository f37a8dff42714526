/*
 * Counts down from the time given to Initialize, showing the seconds left, rounded up, as hours,
 * minutes and seconds once a second, then destroys itself.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class Timer : MonoBehaviour {

    [SerializeField] Text timerText;

    float timeOut;

    public void Initialize (float time) {
        timeOut = Time.time + time;
        StartCoroutine (UpdateTimer ());
    }

    public IEnumerator UpdateTimer () {
        var delay = new WaitForSeconds (1);
        while (Time.time < timeOut) {
            // For example, 3725.2 seconds left rounds up to 3726 and shows 01:02:06; Hours
            // excludes whole days.
            var time = TimeSpan.FromSeconds (Mathf.CeilToInt (timeOut - Time.time));
            timerText.text = string.Format ("{0:D2}:{1:D2}:{2:D2}", time.Hours, time.Minutes, time.Seconds);
            yield return delay;
        }
        Destroy (gameObject);
    }

}
