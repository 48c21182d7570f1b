// Stand-in for a webcam capture library: it lists no camera here, so no frame is ever raised.
// QrWebCamControl reads frames through it as System.Drawing bitmaps.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WebCam
{
    public class VideoCaptureDevice
    {
        public VideoCaptureDevice(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        /// <summary>Raised for each captured frame, on a capture thread.</summary>
        public event EventHandler<Bitmap> NewFrame;

        public static IReadOnlyList<string> GetDeviceNames()
        {
            return new string[0];
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
