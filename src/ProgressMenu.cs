/*
 * Scales the bar horizontally to count over limit; for example, with limit 4, three increments
 * give 0.75.
 */
using UnityEngine;

public class ProgressMenu : Menu {

    [SerializeField] RectTransform bar;

    int count;
    int limit = 1;

    public void SetLimit (int limit) {
        this.limit = limit;
    }

    public void IncrementProgress () {
        count++;
        bar.localScale = new Vector3 (count/(float) limit, 1, 1);
    }

}
