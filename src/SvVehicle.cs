/*
 * Server-side AI driving. MoveTo steers toward the next waypoint and picks a target speed, then
 * turns the speed error into throttle. It slows for sharp turns, for anything IsBlocked reports
 * within brake distance, and for upcoming corners. IsBlocked casts ahead and counts as blocking:
 * non-green lights, busy junctions facing the same way, occupied vehicles and any other hit.
 */
using UnityEngine;

public class SvVehicle : SvTransport
{
    [SerializeField] protected ShVehicle vehicle;
    private float brakeDistance = 25f;

    public SvVehicle() { }

    private bool IsBlocked(out RaycastHit raycastHit)
    {
        Transform t = vehicle.GetPositionT();
        // The ray follows the driver's look direction, which MoveTo aims at the next waypoint
        // before calling this.
        if (Physics.Raycast(t.TransformPoint(vehicle.frontOffset), vehicle.ActiveController().GetRotationT().forward, out raycastHit, brakeDistance, MaskIndex.entityJunctionMask))
        {
            if (raycastHit.collider.GetComponent<Intersection>())
            {
                // A heading within 60 degrees of world z, either way, uses the longitude light;
                // any other heading uses the latitude light.
                if (Mathf.Abs(Vector3.Dot(t.forward, Vector3.forward)) >= 0.5f)
                {
                    // Any intersection color other than green counts as blocked.
                    if (vehicle.manager.GetIntersectionColor(Direction.Longitude) != LightColor.Green)
                    {
                        return true;
                    }
                }
                else
                {
                    if (vehicle.manager.GetIntersectionColor(Direction.Latitude) != LightColor.Green)
                    {
                        return true;
                    }
                }
            }
            else if (raycastHit.collider.GetComponent<Junction>() is Junction junction)
            {
                // A junction blocks only if it faces within 60 degrees of the vehicle's heading
                // and has traffic.
                if (Vector3.Dot(t.forward, raycastHit.transform.forward) > 0.5f && junction.HasTraffic())
                {
                    return true;
                }
            }
            else if (raycastHit.collider.GetComponent<ShTransport>() is ShTransport transport)
            {
                if (transport.ActiveController())
                {
                    return true;
                }
                else
                {
                    // An empty vehicle in the way is respawned, and the path then counts as clear.
                    transport.svTransport.Respawn();
                }
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    protected override void MoveTo(Vector3 next, Vector3 nextNext)
    {
        ShPlayer driver = vehicle.ActiveController();

        #region Direction
        driver.svPlayer.LookAt(next - vehicle.GetPosition());
        Vector3 heading = vehicle.GetPositionT().forward;
        Vector3 toNext = (next - vehicle.GetPosition());
        float angle = Vector3.Angle(heading, toNext);
        Vector3 cross = Vector3.Cross(heading, toNext);
        #endregion

        #region Speed
        float speedTarget;
        // More than 80 degrees off target: reverse at the speed limit with full lock toward the
        // target side, turning the vehicle on the spot.
        if (angle > 80f) // Handle full turn on spot
        {
            speedTarget = -vehicle.GetSpeedLimit(driver.svPlayer.AIMoveMode);
            if (cross.y > 0)
                angle = vehicle.maxSteeringAngle;
            else
                angle = -vehicle.maxSteeringAngle;
        }
        else
        {
            if (cross.y > 0)
                angle = -angle;

            angle = Mathf.Clamp(angle, -vehicle.maxSteeringAngle, vehicle.maxSteeringAngle);

            float distance = Vector3.Distance(next, vehicle.GetPositionT().TransformPoint(vehicle.frontOffset));
            if (driver.svPlayer.targetEntity == null && IsBlocked(out RaycastHit raycastHit))
            {
                // Speed scales with the distance to the hit minus a 5-unit margin: a hit at 15
                // gives 10 / 25 = 0.4 of the limit. Under 5 the target turns negative and the
                // vehicle backs up.
                speedTarget = ((raycastHit.distance - 5f) / brakeDistance) * vehicle.GetSpeedLimit(driver.svPlayer.AIMoveMode);
            }
            else if (distance < brakeDistance)
            {
                float factor = Vector3.Angle(nextNext - next, vehicle.GetPositionT().forward) / vehicle.maxSteeringAngle;
                factor = Mathf.Clamp(factor, 0, 0.95f);
                // Near the waypoint, it slows more the closer it gets and the sharper the next
                // turn. At 10 away with factor 0.5 this gives 1 - 0.6 * 0.5 = 0.7 of the limit.
                speedTarget = ((1 - (((brakeDistance - distance) / brakeDistance) * factor)) * vehicle.GetSpeedLimit(driver.svPlayer.AIMoveMode));
            }
            else speedTarget = vehicle.GetSpeedLimit(driver.svPlayer.AIMoveMode);
        }

        float speed = vehicle.GetPositionT().InverseTransformDirection(vehicle.positionRB.velocity).z;
        // Throttle is proportional to the speed error: 5 under target gives 0.5, clamped to -1..1.
        vehicle.input.x = Mathf.Clamp(0.1f * (speedTarget - speed), -1f, 1f);
        #endregion

        #region Assign
        // The angle is already within max lock, so this steering input stays within -1..1.
        vehicle.input.z = angle / vehicle.maxSteeringAngle;
        #endregion
    }
}
