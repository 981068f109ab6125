/*
 * Turns off every gamepad and joystick in the Input System while blockJoysticks is true, and turns
 * them back on when it goes false or the component is disabled. Only devices this component
 * disabled itself are kept in heldDevices, so a release never enables one that was switched off
 * elsewhere. Changes arrive three ways: the public setters apply at once, Update catches direct
 * edits of the field, and the device-change callback blocks gamepads that appear while blocking is
 * on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class JoystickInputGate : MonoBehaviour
{
    public bool blockJoysticks = true;
    public int blockedDeviceCount;
    public bool logDeviceChanges;
    public string lastDeviceSeen = "(none)";

    private readonly List<InputDevice> heldDevices = new List<InputDevice>();
    /// <summary>
    /// Holds the last state actually applied; Update compares against it so a field edit made
    /// outside SetJoysticksBlocked is applied exactly once.
    /// </summary>
    private bool appliedState;

    void OnEnable()
    {
        InputSystem.onDeviceChange += HandleDeviceChange;
        appliedState = blockJoysticks;
        ApplyToAllDevices(blockJoysticks);
    }

    void OnDisable()
    {
        InputSystem.onDeviceChange -= HandleDeviceChange;
        ReleaseAll();
    }

    void Update()
    {
        if (blockJoysticks != appliedState)
        {
            appliedState = blockJoysticks;
            ApplyToAllDevices(blockJoysticks);
        }
    }

    public void SetJoysticksBlocked(bool blocked)
    {
        blockJoysticks = blocked;
        // Syncing appliedState here keeps the next Update from applying the same state a second
        // time.
        appliedState = blocked;
        ApplyToAllDevices(blocked);
    }

    public void BlockJoysticks()
    {
        SetJoysticksBlocked(true);
    }

    public void AllowJoysticks()
    {
        SetJoysticksBlocked(false);
    }

    public bool IsJoystick(InputDevice device)
    {
        if (device is Gamepad) return true;
        if (device is Joystick) return true;
        return false;
    }

    public int CountAttachedJoysticks()
    {
        int count = 0;
        foreach (var dev in InputSystem.devices)
        {
            if (IsJoystick(dev)) count++;
        }
        return count;
    }

    private void ApplyToAllDevices(bool blocked)
    {
        if (!blocked)
        {
            ReleaseAll();
            return;
        }

        foreach (var dev in InputSystem.devices)
        {
            Block(dev);
        }
        blockedDeviceCount = heldDevices.Count;
    }

    private void Block(InputDevice device)
    {
        if (device == null) return;
        if (!IsJoystick(device)) return;
        // Devices already held are skipped, so the list never holds duplicates.
        if (heldDevices.Contains(device)) return;

        lastDeviceSeen = device.displayName;

        // A device that is already disabled is recorded as seen but not held, so ReleaseAll will
        // not enable it.
        if (!device.enabled) return;

        InputSystem.DisableDevice(device, keepSendingEvents: false);
        heldDevices.Add(device);
        blockedDeviceCount = heldDevices.Count;

        if (logDeviceChanges)
            Debug.Log("JoystickInputGate: blocked " + device.displayName);
    }

    private void ReleaseAll()
    {
        for (int i = 0; i < heldDevices.Count; i++)
        {
            var dev = heldDevices[i];
            // Devices no longer added to the system are skipped, and the list is cleared
            // regardless.
            if (dev != null && dev.added)
            {
                InputSystem.EnableDevice(dev);
                if (logDeviceChanges)
                    Debug.Log("JoystickInputGate: released " + dev.displayName);
            }
        }
        heldDevices.Clear();
        blockedDeviceCount = 0;
    }

    private void HandleDeviceChange(InputDevice device, InputDeviceChange change)
    {
        if (!IsJoystick(device)) return;

        if (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Removed)
        {
            // Removed devices leave the list without being enabled; any later non-removal change
            // for a gamepad falls through to the block below while blocking is on.
            heldDevices.Remove(device);
            blockedDeviceCount = heldDevices.Count;
            return;
        }

        if (blockJoysticks)
        {
            Block(device);
        }
    }
}
