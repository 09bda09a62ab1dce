// Stand-in for the Unity engine's web request handlers: the upload body, the downloaded bytes (as text, or
// decoded into a texture) and the certificate check.
using System.Text;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] StandInData;
    }

    /// <summary>Sends these bytes as the request body.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            StandInData = data;
        }
    }

    public class DownloadHandler
    {
        private byte[] received;

        /// <summary>The response body; null before it has arrived.</summary>
        public byte[] data
        {
            get { return received; }
        }

        /// <summary>The response body as UTF-8 text; empty before it has arrived.</summary>
        public string text
        {
            get { return received == null ? "" : Encoding.UTF8.GetString(received); }
        }

        internal void StandInReceive(byte[] bytes)
        {
            received = bytes;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Keeps the downloaded bytes and decodes them into a texture when asked.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D texture;

        internal DownloadHandlerTexture()
        {
        }

        /// <summary>The downloaded image as a texture sized to it; null if the request used another handler, got
        /// no bytes, or the bytes are not a PNG or JPEG image.</summary>
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var handler = www.downloadHandler as DownloadHandlerTexture;
            if (handler == null || handler.data == null) return null;
            if (handler.texture == null)
            {
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(handler.data)) return null;
                handler.texture = tex;
            }
            return handler.texture;
        }
    }

    /// <summary>Checks a server's certificate. The stand-in makes no TLS connection (mapped https URLs go to
    /// loopback over plain http), so this is never asked.</summary>
    public class CertificateHandler
    {
        /// <summary>Accepts nothing by itself; a subclass decides.</summary>
        protected virtual bool ValidateCertificate(byte[] certificateData)
        {
            return false;
        }
    }
}
