/*
 * Abstract base for a camera device that captures an image at a given exposure time. By default,
 * calibration returns the input unchanged.
 */
using System;
using ObriRix.Contract.Abstractions;

namespace ObriRix.ControlDevices.Abstractions
{
    public abstract class CameraServiceBase<TImageType> : DeviceBase, IDisposable
    {
        public abstract TImageType Snap(int exposureTime, params object[] args);

        public virtual TImageType Calibration(TImageType inputImage)
        {
            return inputImage;
        }

        public abstract void Dispose();
    }
}
