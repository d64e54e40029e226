/*
 * Contract for one output device: it takes an NAudio sample provider, plays or stops it, and
 * raises Failed with errors.
 */
using System;
using NAudio;
using NAudio.Wave;

namespace BraviVio.Core.Audio {
    public interface IAudioOutput:IDisposable{
        int DeviceSampleRate {get;}
        int DeviceChannels {get;}
        string DeviceName {get;}
        void Init(ISampleProvider provider);
        void Play();
        void Stop();
        event Action<Exception>? Failed;
    }
}
