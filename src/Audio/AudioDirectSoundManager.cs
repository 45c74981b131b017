/*
 * Declares the contract for an audio device manager: starting and stopping capture and playback,
 * numbered sources that receive pushed sample buffers, a callback for captured samples, and an
 * event raised when the capture worker fails.
 */
using System;
using System.Collections.Generic;
using Client.Tools;

namespace Client.Audio
{
    public delegate void OnSamplesGrabbed(Byte[] sample);

    public interface IDirectSoundManager
    {
        void StartCapture();
        void StopCapture();
        void StartPlayer();
        void StopPlayer();
        void Dispose();

        int RegisterSource();
        int RegisterTempSource(List<Byte[]> samples);
        void UnregisterSource(Int32 source);
        void PushSourceSamples(Int32 source, Byte[] samples);

        void DeviceControlPacket(Byte control);

        OnSamplesGrabbed SamplesGrabbed {get;set;}

        event EventHandler CaptureWorkerCrashed;

        bool CanReinitialize { get;}
    }
}
