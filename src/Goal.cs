/*
 * Reports a goal when the jail ball's first collider enters this trigger and the jail is enabled.
 */
using UnityEngine;

public class Goal : MonoBehaviour
{
	[SerializeField] private ShJail jail;

	protected void OnTriggerEnter(Collider other)
	{
		if(jail.isActiveAndEnabled && other == jail.svJail.ball.colliders[0])
		{
			jail.svJail.ScoredGoal(gameObject);
		}
	}
}
