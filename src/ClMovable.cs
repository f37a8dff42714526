/*
 * Client-side base for a movable entity that shares its state through the serialized ShMovable.
 * UpdateInputs turns key states into an input vector and a move mode, and sends them to the server
 * only when they change. Server health values either store health or make the entity die.
 * Activation reads health after the base data, and enabling starts the subclass's movement-effects
 * coroutine.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public abstract class ClMovable : ClPhysical {

    [SerializeField] protected ShMovable movable;

    public abstract IEnumerator MoveEffects();
    public abstract void PlayHitEffect(RaycastHit hit);

    public void UpdateInputs() {
        // In each key pair the first key checked wins, so Forward and Backward together give x =
        // 1.
        if (movable.manager.GetKeyDown(Key.Forward)) movable.input.x = 1.0f;
        else if (movable.manager.GetKeyDown(Key.Backward)) movable.input.x = -1.0f;
        else movable.input.x = 0.0f;

        if (movable.manager.GetKeyDown(Key.YawLeft)) movable.input.y = -1.0f;
        else if (movable.manager.GetKeyDown(Key.YawRight)) movable.input.y = 1.0f;
        else movable.input.y = 0.0f;

        if (movable.manager.GetKeyDown(Key.Left)) movable.input.z = 1.0f;
        else if (movable.manager.GetKeyDown(Key.Right)) movable.input.z = -1.0f;
        else movable.input.z = 0.0f;

        if (movable.manager.GetKeyDown(Key.Slow)) movable.mode = MoveMode.Slow;
        else if (movable.manager.GetKeyDown(Key.Fast)) movable.mode = MoveMode.Fast;
        else movable.mode = MoveMode.Normal;

        // Sending only on a change keeps the channel quiet while keys are held steady. The channel
        // is reliable and in order, so the last change always reaches the server.
        if (movable.input != movable.lastInput || movable.mode != movable.lastMode) {
            clManager.SendToServer(Channel.Fragmented, (byte)Packets.UpdateInput, movable.input, movable.mode);
            movable.lastInput = movable.input;
            movable.lastMode = movable.mode;
        }
    }

    public virtual void ClUpdateHealth(float newHealth, bool activate) {
        // With activate set, a non-positive value always calls ShDie. Otherwise, an entity already
        // dead only stores the new health.
        if (newHealth <= 0.0f && (activate || !movable.IsDead())) {
            movable.ShDie();
        } else {
            movable.health = newHealth;
        }
    }

    public override void ClActivateEntity(NetworkReader reader) {
        base.ClActivateEntity(reader);
        // Health is read after the base class has read its fields, so it must follow them in the
        // same order in the data that is sent.
        ClUpdateHealth(reader.ReadSingle(), true);
    }

    protected override void OnEnable() {
        base.OnEnable();
        StartCoroutine(MoveEffects());
    }
}
