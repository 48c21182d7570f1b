using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WebCam;
using WhiteboardBase.GraphicsUtils;

namespace WhiteboardBase
{
    /// <summary>
    /// Shows the webcam and connects to the pod whose address or link a QR code in front of it
    /// holds, as a typed one is connected: QrDecodedStarted with the text, then QrDecodedError
    /// for a failed connection and QrDecodedCompleted with the QrType, or null when no pod was
    /// connected.
    /// </summary>
    public class QrWebCamControl : UserControl
    {
        private readonly Image view = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        private readonly QrCodeReader reader = new QrCodeReader();
        private readonly CancellationTokenSource liveCTS = new CancellationTokenSource();
        private VideoCaptureDevice device;
        private bool frameStarted;
        private int decoding;
        private string lastText;

        public QrWebCamControl()
        {
            this.Content = this.view;
            this.VideoDevices = VideoCaptureDevice.GetDeviceNames();
            this.Loaded += (s, e) => SetCameraIndex(0);
            this.Unloaded += (s, e) =>
            {
                this.liveCTS.TryCancel();
                StopDevice();
            };
        }

        /// <summary>Raised with the frame size when the first frame of a camera arrives, on the capture thread.</summary>
        public event EventHandler<Size> FrameStarted;

        public event EventHandler<string> QrDecodedStarted;

        public event EventHandler<QrType?> QrDecodedCompleted;

        public event EventHandler<Exception> QrDecodedError;

        /// <summary>The names of the cameras of this machine.</summary>
        public IReadOnlyList<string> VideoDevices { get; }

        public void SetCameraIndex(int index)
        {
            StopDevice();
            if (index < 0 || index >= this.VideoDevices.Count)
                return;
            this.frameStarted = false;
            this.device = new VideoCaptureDevice(this.VideoDevices[index]);
            this.device.NewFrame += Device_NewFrame;
            this.device.Start();
        }

        private void StopDevice()
        {
            if (this.device == null)
                return;
            this.device.NewFrame -= Device_NewFrame;
            this.device.Stop();
            this.device = null;
        }

        private void Device_NewFrame(object sender, System.Drawing.Bitmap frame)
        {
            if (!this.frameStarted)
            {
                this.frameStarted = true;
                FrameStarted?.Invoke(this, new Size(frame.Width, frame.Height));
            }
            var image = frame.ToBitmapSource();
            this.Dispatcher.BeginInvoke(new Action(() => this.view.Source = image));

            if (Volatile.Read(ref this.decoding) != 0)
                return;
            var text = this.reader.Decode(frame);
            if (text != null && text != this.lastText && Interlocked.CompareExchange(ref this.decoding, 1, 0) == 0)
            {
                this.lastText = text;
                this.Dispatcher.BeginInvoke(new Action(() => ConnectAsync(text)));
            }
        }

        private async void ConnectAsync(string text)
        {
            QrType? type = QrCodeReader.GetQrType(text);
            try
            {
                QrDecodedStarted?.Invoke(this, text);
                if (type != null && !await AppBase.Current.TryConnectToPodAsync(text, this.liveCTS.Token, ex => QrDecodedError?.Invoke(this, ex)))
                    type = null;
            }
            finally
            {
                Volatile.Write(ref this.decoding, 0);
            }
            QrDecodedCompleted?.Invoke(this, type);
        }
    }
}
