/*
 * Shared vehicle state: seats and riders, lock state, steering and weapons. Move computes forward
 * speed each physics step, runs MovePhysical only where this side simulates and the vehicle is
 * alive, then lets ShMovable handle water. MovePhysical sets the speed limit for the current
 * direction and mode and steers; subclasses add their own forces after calling it. The driver is
 * the rider in the Seat.Driver slot.
 */
using UnityEngine;

[DisallowMultipleComponent]
public abstract class ShTransport : ShMovable
{
	public ClTransport clTransport;
	public SvTransport svTransport;

	public Transform exitTransform;
	[SerializeField]
	public WheelCollider[] wheels;
	[SerializeField]
	protected int steeringCount = 2;
	public float maxSteeringAngle = 45;
	public float minSteeringAngle = 20;

	public byte state;
	[System.NonSerialized]
	public ShPlayer[] riders;
	public Transform[] seats;

	[System.NonSerialized]
	public Vector3 frontOffset;
	[SerializeField]
	protected Weapon[] weapons;
	[SerializeField]
	protected float fireDelay;
	[SerializeField]
	private AudioSource fireSound;
	private float nextFire;

	[System.NonSerialized]
	public float normalizedVelocity;
	protected float forwardVelocity;
	protected float limit;
	protected float absoluteInput;




	public override void Initialize()
	{
		// riders gets one slot per seat before base initialization runs.
		riders = new ShPlayer[seats.Length];
		base.Initialize();

		// The first collider must be a BoxCollider; frontOffset points 2.5 m up at the box's front
		// face.
		BoxCollider boxCollider = (BoxCollider)colliders[0];
		frontOffset.x = 0;
		frontOffset.y = 2.5f;
		frontOffset.z = boxCollider.center.z + boxCollider.size.z * 0.5f;
	}

	public bool HasWeapons()
	{
		return weapons.Length > 0;
	}

	public bool Fire()
	{
		// Firing is rate-limited by fireDelay, and the return tells whether this call fired. The
		// server spawns one projectile per weapon credited to the driver, while the client plays
		// sound and particles.
		if (Time.time > nextFire)
		{
			nextFire = Time.time + fireDelay;

			if (manager.isServer)
			{
				foreach (Weapon weapon in weapons)
				{
					ShThrown thrown = (ShThrown)svTransport.svManager.AddNewEntity(weapon.weaponPrefab, GetPlace(), weapon.transform.position, weapon.transform.rotation, false);
					thrown.svThrown.thrower = ActiveController();
				}
			}
			else
			{
				fireSound.Play();

				foreach (Weapon weapon in weapons)
				{
					weapon.particles.Play();
				}
			}

			return true;
		}
		else
		{
			return false;
		}
	}

	protected virtual void SetSteeringAngle(float angle)
	{
		for (int i = 0; i < steeringCount; ++i)
		{
			wheels[i].steerAngle = angle;
		}
	}

	public override void ResetInputs()
	{
		base.ResetInputs();

		SetSteeringAngle(0);
	}

	public override float GetSpeedLimit(byte mode)
	{
		float top = maxSpeed;

		if (mode == MoveMode.Slow)
		{
			top *= slowInput;
		}
		else if (mode == MoveMode.Fast)
		{
			top *= fastInput;
		}

		return top;
	}

	public bool EmptyPassenger(out byte seatID)
	{
		// Index 0 is skipped, so the first seat is never offered to passengers; seatID is 0 when
		// no seat is free.
		for (byte i = 1; i < seats.Length; ++i)
		{
			if (!riders[i])
			{
				seatID = i;
				return true;
			}
		}

		seatID = 0;
		return false;
	}

	public override void CleanUp()
	{
		base.CleanUp();

		// On the server every rider is sent out of the vehicle, and server-run riders have their
		// AI reset.
		if (manager.isServer)
		{
			for (int i = 0; i < riders.Length; ++i)
			{
				ShPlayer player = riders[i];

				if (player)
				{
					player.svPlayer.SvExitTransport();

					if (player.svPlayer.IsServerside())
					{
						player.svPlayer.ResetAI();
					}
				}
			}
		}
	}

	public override void Reset(Vector3 position, Quaternion rotation, Transform placeT)
	{
		base.Reset(position, rotation, placeT);

		if (manager.isServer)
		{
			svTransport.recentDriver = null;
		}
	}

	public override ShPlayer ActiveController()
	{
		return riders[Seat.Driver];
	}

	protected override void Move()
	{
		forwardVelocity = mainT.InverseTransformDirection(positionRB.velocity).z;
		// 15 m/s forward with maxSpeed 30 gives 0.5; reversing gives a negative value.
		normalizedVelocity = forwardVelocity / maxSpeed;

		if (IsPhysical() && !IsDead())
		{
			MovePhysical();
		}

		base.Move();
	}

	private float SteeringAngle()
	{
		// Lerp clamps its fraction to 0–1, so the angle narrows from max to min as speed nears the
		// limit. With 45 and 20, speed 15 of limit 30 gives 32.5°, then negated and scaled by
		// input.z.
		return Mathf.Lerp(maxSteeringAngle, minSteeringAngle, forwardVelocity / limit) * -input.z;
	}

	protected virtual void MovePhysical()
	{
		if (input.x < 0)
		{
			absoluteInput = -input.x;
			// Reverse is capped at half of maxSpeed, and the limit is negative so the steering
			// fraction stays positive while backing up.
			limit = -0.5f * maxSpeed;
		}
		else
		{
			absoluteInput = input.x;
			limit = maxSpeed;
		}

		if (mode == MoveMode.Slow)
		{
			limit *= slowInput;
		}
		else if (mode == MoveMode.Fast)
		{
			limit *= fastInput;
		}

		SetSteeringAngle(SteeringAngle());
	}

	public override void DestroyExtras()
	{
		base.DestroyExtras();

		// Lights and the engine transform are destroyed and their references cleared, so later
		// client code must not use them.
		foreach (Light light in clTransport.lights)
		{
			Destroy(light.gameObject);
		}

		clTransport.lights = null;
		Destroy(clTransport.engineTransform.gameObject);
		clTransport.engineTransform = null;
	}
}
