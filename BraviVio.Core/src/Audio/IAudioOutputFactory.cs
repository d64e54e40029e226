/*
 * Lists output devices, opens one by its id, and signals changes to the device set or the default
 * device.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace BraviVio.Core.Audio {
    public interface IAudioOutputFactory{
        IReadOnlyList<AudioDevice> GetDevices();
        IAudioOutput Create(string deviceId);
        event Action DevicesChanged;
        event Action DefaultDeviceChanged;
    }
}
