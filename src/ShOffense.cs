/*
 * Tracks one crime by index with a countdown, looking up its CrimeType through the manager on each
 * GetCrime call.
 */
using UnityEngine;
using System;

[Serializable] 
public class ShOffense
{
	private ShManager manager;
	[SerializeField] private byte crimeIndex;
	[SerializeField] private float timeLeft;

	public ShOffense(ShManager manager, byte crimeIndex)
	{
		this.manager = manager;
		this.crimeIndex = crimeIndex;
		timeLeft = GetCrime().timeLimit;
	}
	public ShOffense(ShManager manager, byte crimeIndex, float timeLeft)
	{
		this.manager = manager;
		this.crimeIndex = crimeIndex;
		this.timeLeft = timeLeft;
	}
	public byte GetCrimeIndex()
	{
		return crimeIndex;
	}
	public CrimeType GetCrime()
	{
		return manager.GetCrime(crimeIndex);
	}
	public float GetTimeLeft()
	{
		return timeLeft;
	}
	/// <summary>
	/// delta is added as given, so counting down needs a negative value; nothing stops it going
	/// below zero.
	/// </summary>
	public void ChangeTimeLeft(float delta)
	{
		timeLeft += delta;
	}
}
