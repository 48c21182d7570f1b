using System;
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace WhiteboardBase
{
    /// <summary>What a QR code seen by the webcam is for.</summary>
    public enum QrType
    {
        /// <summary>A pod's server address.</summary>
        PodAddress,

        /// <summary>An address with a query that resolves to a pod.</summary>
        PodLink
    }

    /// <summary>Finds QR codes in webcam frames.</summary>
    public class QrCodeReader
    {
        private readonly BarcodeReader reader = new BarcodeReader
        {
            AutoRotate = true,
            Options = new DecodingOptions { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true }
        };

        /// <summary>The text of the QR code in the frame; null when it holds none.</summary>
        public string Decode(Bitmap frame)
        {
            lock (this.reader)
            {
                return this.reader.Decode(frame)?.Text;
            }
        }

        /// <summary>The kind of pod code <paramref name="text"/> is; null for anything but a web address.</summary>
        public static QrType? GetQrType(string text)
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
            return string.IsNullOrEmpty(uri.Query) ? QrType.PodAddress : QrType.PodLink;
        }
    }
}
