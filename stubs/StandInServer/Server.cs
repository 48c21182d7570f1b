// Stand-in for every server the ClientVelvevo client talks to (RMS, proximity, the room pod, Google
// Drive and OneDrive): the HTTP listener, the routing by port and the JSON helpers. Used by the
// tests in-process (new StandInServer().Start()) and by developers through Program.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    /// <summary>
    /// All the stand-in servers on one HttpListener (one prefix per port) and the pod's UDP
    /// discovery. Set the ports before Start(); Dispose() stops everything.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private HttpListener listener;
        private UdpClient udp;
        private volatile bool running;

        public StandInServer()
        {
            this.Rms = new RmsStandIn(this);
            this.Pod = new PodStandIn(this);
            this.Google = new DriveStandIn("Google Drive", "My Drive", "google-drive-alice",
                new DriveAccount { Id = "google-user-alice", Name = "Alice Smith (alice.smith@gmail.example)" }, () => GooglePort);
            this.OneDrive = new DriveStandIn("OneDrive", "OneDrive", "onedrive-alice",
                new DriveAccount { Id = "onedrive-user-alice", Name = "Alice Smith (alice.smith@outlook.example)" }, () => OneDrivePort);
        }

        public int RmsPort { get; set; } = 8030;
        public int ProximityPort { get; set; } = 8031;
        public int GooglePort { get; set; } = 8032;
        public int OneDrivePort { get; set; } = 8033;
        public int PodPort { get; set; } = 8034;
        public int DiscoveryPort { get; set; } = 8035;

        public RmsStandIn Rms { get; }
        public PodStandIn Pod { get; }
        public DriveStandIn Google { get; }
        public DriveStandIn OneDrive { get; }

        /// <summary>Whether the UDP discovery port could be bound.</summary>
        public bool DiscoveryRunning { get; private set; }

        /// <summary>Where the console lines go (two-step codes, notices); Console.WriteLine by default.</summary>
        public Action<string> Log { get; set; } = Console.WriteLine;

        public void Start()
        {
            if (this.running)
                throw new InvalidOperationException("The stand-in is already started.");
            this.listener = new HttpListener();
            foreach (var port in new[] { RmsPort, ProximityPort, GooglePort, OneDrivePort, PodPort })
                this.listener.Prefixes.Add("http://*:" + port + "/");
            this.listener.Start();
            this.running = true;
            Task.Run(AcceptLoopAsync);

            try
            {
                this.udp = new UdpClient(AddressFamily.InterNetwork);
                this.udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                this.udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                this.DiscoveryRunning = true;
                Task.Run(DiscoveryLoopAsync);
            }
            catch (SocketException ex)
            {
                this.udp?.Dispose();
                this.udp = null;
                Log("UDP port " + DiscoveryPort + " could not be bound (" + ex.Message + "); pod discovery is off.");
            }
        }

        public void Dispose()
        {
            this.running = false;
            try
            {
                this.listener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            this.listener = null;
            this.udp?.Dispose();
            this.udp = null;
            this.DiscoveryRunning = false;
        }

        private async Task AcceptLoopAsync()
        {
            var current = this.listener;
            while (this.running)
            {
                HttpListenerContext context;
                try
                {
                    context = await current.GetContextAsync();
                }
                catch (Exception)
                {
                    if (!this.running || !current.IsListening)
                        return;
                    continue;
                }
                var _ = Task.Run(() => Serve(context));
            }
        }

        private async Task DiscoveryLoopAsync()
        {
            var socket = this.udp;
            while (this.running && socket != null)
            {
                UdpReceiveResult received;
                try
                {
                    received = await socket.ReceiveAsync();
                }
                catch (Exception)
                {
                    if (!this.running)
                        return;
                    continue;
                }
                if (Encoding.ASCII.GetString(received.Buffer).Trim() != "GetServiceUrl")
                    continue;
                var ip = GetLocalIp();
                var answer = Encoding.ASCII.GetBytes(this.Pod.Name + ",http://" + ip + ":" + PodPort + "/," + ip);
                try
                {
                    await socket.SendAsync(answer, answer.Length, received.RemoteEndPoint);
                }
                catch (Exception ex)
                {
                    Log("Discovery answer to " + received.RemoteEndPoint + " failed: " + ex.Message);
                }
            }
        }

        /// <summary>The IPv4 address of the first working network adapter; 127.0.0.1 when there is none.</summary>
        public static string GetLocalIp()
        {
            try
            {
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                return (address ?? IPAddress.Loopback).ToString();
            }
            catch (Exception)
            {
                return IPAddress.Loopback.ToString();
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var request = new Request(context);
                var port = context.Request.LocalEndPoint?.Port ?? context.Request.Url.Port;
                if (port == RmsPort)
                    reply = this.Rms.Handle(request);
                else if (port == ProximityPort)
                    reply = this.Pod.HandleProximity(request);
                else if (port == PodPort)
                    reply = this.Pod.Handle(request);
                else if (port == GooglePort)
                    reply = this.Google.Handle(request);
                else if (port == OneDrivePort)
                    reply = this.OneDrive.Handle(request);
                else
                    reply = null;
                reply = reply ?? Reply.Error(404, "NotFound", "No such address: " + request.Method + " " + request.Path);
            }
            catch (ServiceError ex)
            {
                reply = Reply.Error(ex.Status, ex.ErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                reply = Reply.Error(500, "ServerError", ex.Message);
            }
            try
            {
                reply.Write(context.Response);
            }
            catch (Exception)
            {
                // The caller went away.
            }
        }
    }

    /// <summary>An error answer: thrown by the handlers, written as {"ErrorCode", "Message"}.</summary>
    public class ServiceError : Exception
    {
        public ServiceError(int status, string errorCode, string message)
            : base(message)
        {
            this.Status = status;
            this.ErrorCode = errorCode;
        }

        public int Status { get; }

        public string ErrorCode { get; }

        public static ServiceError BadRequest(string message) => new ServiceError(400, "BadRequest", message);

        public static ServiceError NotFound(string code, string message) => new ServiceError(404, code, message);

        public static ServiceError Unauthorized() => new ServiceError(401, "Unauthorized", "A valid bearer token is required.");

        public static ServiceError Forbidden(string message) => new ServiceError(403, "Forbidden", message);
    }

    /// <summary>One request: method, path (without trailing slash), query, body and the useful headers.</summary>
    public class Request
    {
        private JObject json;

        public Request(HttpListenerContext context)
        {
            var request = context.Request;
            this.Method = request.HttpMethod.ToUpperInvariant();
            this.Path = request.Url.AbsolutePath.Length > 1 ? request.Url.AbsolutePath.TrimEnd('/') : "/";
            this.Segments = this.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            this.Query = ParseQuery(request.Url.Query);
            this.Host = request.Headers["Host"] ?? request.Url.Authority;
            this.ContentType = request.ContentType;
            var authorization = request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                this.Bearer = authorization.Substring(7).Trim();
            this.HasAuthorization = authorization != null;
            using (var buffer = new MemoryStream())
            {
                if (request.HasEntityBody)
                    request.InputStream.CopyTo(buffer);
                this.Body = buffer.ToArray();
            }
        }

        /// <summary>The name=value pairs of a query or a form body.</summary>
        public static NameValueCollection ParseQuery(string query)
        {
            var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (query ?? "").TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                var equals = pair.IndexOf('=');
                var name = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? "" : pair.Substring(equals + 1);
                result.Add(Uri.UnescapeDataString(name.Replace('+', ' ')), Uri.UnescapeDataString(value.Replace('+', ' ')));
            }
            return result;
        }

        public string Method { get; }

        public string Path { get; }

        public string[] Segments { get; }

        public NameValueCollection Query { get; }

        /// <summary>The Host header: host and port the caller used.</summary>
        public string Host { get; }

        /// <summary>The host the caller used, without its port.</summary>
        public string HostName
        {
            get
            {
                var host = this.Host;
                if (host.StartsWith("["))
                    return host.Substring(0, host.IndexOf(']') + 1);
                var colon = host.LastIndexOf(':');
                return colon < 0 ? host : host.Substring(0, colon);
            }
        }

        public string ContentType { get; }

        public string Bearer { get; }

        public bool HasAuthorization { get; }

        public byte[] Body { get; }

        /// <summary>Whether the path is METHOD followed by these segments, compared ignoring case; "*" matches any one segment.</summary>
        public bool Is(string method, params string[] segments)
        {
            if (this.Method != method || this.Segments.Length != segments.Length)
                return false;
            for (var i = 0; i < segments.Length; i++)
                if (segments[i] != "*" && !string.Equals(segments[i], this.Segments[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            return true;
        }

        /// <summary>The body as a JSON object; an empty body is an empty object, anything else not an object is a 400.</summary>
        public JObject Json
        {
            get
            {
                if (this.json != null)
                    return this.json;
                var text = Encoding.UTF8.GetString(this.Body).Trim();
                if (text.Length == 0 || text == "null")
                    return this.json = new JObject();
                try
                {
                    using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                    {
                        this.json = JToken.ReadFrom(reader) as JObject;
                    }
                }
                catch (JsonException)
                {
                }
                return this.json ?? throw ServiceError.BadRequest("The body is not a JSON object.");
            }
        }

        public JToken Field(string name) => this.Json.GetValue(name, StringComparison.OrdinalIgnoreCase);

        public string Str(string name)
        {
            var value = Field(name);
            return value == null || value.Type == JTokenType.Null ? null : value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
        }

        public bool? Bool(string name)
        {
            var value = Field(name);
            if (value == null || value.Type == JTokenType.Null)
                return null;
            try
            {
                return value.Value<bool>();
            }
            catch (Exception)
            {
                throw ServiceError.BadRequest(name + " must be true or false.");
            }
        }

        public double? Number(string name)
        {
            var value = Field(name);
            if (value == null || value.Type == JTokenType.Null)
                return null;
            try
            {
                return value.Value<double>();
            }
            catch (Exception)
            {
                throw ServiceError.BadRequest(name + " must be a number.");
            }
        }

        public List<string> StrList(string name)
        {
            var value = Field(name);
            if (value == null || value.Type == JTokenType.Null)
                return new List<string>();
            if (!(value is JArray array))
                throw ServiceError.BadRequest(name + " must be a list.");
            return array.Where(t => t.Type != JTokenType.Null).Select(t => (string)t).ToList();
        }

        public string Required(string name)
        {
            var value = Str(name);
            if (string.IsNullOrWhiteSpace(value))
                throw ServiceError.BadRequest(name + " is required.");
            return value.Trim();
        }

        public Guid RequiredGuid(string name)
        {
            Guid id;
            if (!Guid.TryParse(Str(name), out id))
                throw ServiceError.BadRequest(name + " must be an id.");
            return id;
        }

        /// <summary>The bytes of the first part of a multipart body.</summary>
        public byte[] FirstFilePart()
        {
            var type = this.ContentType ?? "";
            var at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (!type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) || at < 0)
                throw ServiceError.BadRequest("A multipart body with one file is required.");
            var boundary = type.Substring(at + 9).Split(';')[0].Trim().Trim('"');
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var start = IndexOf(this.Body, delimiter, 0);
            if (start < 0)
                throw ServiceError.BadRequest("The multipart body has no part.");
            var headersEnd = IndexOf(this.Body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            if (headersEnd < 0)
                throw ServiceError.BadRequest("The multipart part has no body.");
            var dataStart = headersEnd + 4;
            var end = IndexOf(this.Body, Encoding.ASCII.GetBytes("\r\n--" + boundary), dataStart);
            if (end < 0)
                throw ServiceError.BadRequest("The multipart body is not closed.");
            var data = new byte[end - dataStart];
            Array.Copy(this.Body, dataStart, data, 0, data.Length);
            if (data.Length == 0)
                throw ServiceError.BadRequest("The file is empty.");
            return data;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }

    /// <summary>An answer: status, content type, body and extra headers.</summary>
    public class Reply
    {
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Formatting = Formatting.None };

        public int Status { get; set; } = 200;

        public string ContentType { get; set; }

        public byte[] Body { get; set; } = new byte[0];

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public static Reply Json(object value, int status = 200) => new Reply
        {
            Status = status,
            ContentType = "application/json; charset=utf-8",
            Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, JsonSettings))
        };

        public static Reply Empty() => Json(new JObject());

        public static Reply Error(int status, string code, string message) => Json(new { ErrorCode = code, Message = message }, status);

        public static Reply Html(string title, string body) => new Reply
        {
            ContentType = "text/html; charset=utf-8",
            Body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title)
                + "</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1>" + body + "</body></html>")
        };

        public static Reply File(byte[] data, string contentType, string fileName)
        {
            var reply = new Reply { ContentType = contentType, Body = data };
            reply.Headers["Content-Disposition"] = "attachment; filename=\"" + fileName + "\"";
            return reply;
        }

        public static Reply Redirect(string url)
        {
            var reply = new Reply { Status = 302 };
            reply.Headers["Location"] = url;
            return reply;
        }

        /// <summary><paramref name="uri"/> with the query values added.</summary>
        public static string AddQuery(string uri, params string[] namesAndValues)
        {
            var builder = new StringBuilder(uri);
            for (var i = 0; i < namesAndValues.Length; i += 2)
                builder.Append(i == 0 && !uri.Contains("?") ? '?' : '&').Append(Uri.EscapeDataString(namesAndValues[i]))
                    .Append('=').Append(Uri.EscapeDataString(namesAndValues[i + 1] ?? ""));
            return builder.ToString();
        }

        public void Write(HttpListenerResponse response)
        {
            response.StatusCode = this.Status;
            foreach (var header in this.Headers)
            {
                if (header.Key == "Location")
                    response.RedirectLocation = header.Value;
                else
                    response.AddHeader(header.Key, header.Value);
            }
            if (this.ContentType != null)
                response.ContentType = this.ContentType;
            response.ContentLength64 = this.Body.Length;
            if (this.Body.Length > 0)
                response.OutputStream.Write(this.Body, 0, this.Body.Length);
            response.Close();
        }
    }

    /// <summary>Random codes and tokens, and the PNG pictures the stand-ins serve.</summary>
    public static class Util
    {
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            lock (Rng)
                Rng.GetBytes(bytes);
            return bytes;
        }

        public static string NewToken() => string.Concat(RandomBytes(24).Select(b => b.ToString("x2")));

        public static string Digits(int count)
        {
            var bytes = RandomBytes(count);
            return string.Concat(bytes.Select(b => (char)('0' + b % 10)));
        }

        /// <summary>A date as the JSON of a DateTimeOffset.</summary>
        public static string JsonDate(DateTimeOffset date) => JsonConvert.SerializeObject(date);

        /// <summary>A PNG of <paramref name="width"/> x <paramref name="height"/> with <paramref name="text"/> on a colored ground.</summary>
        public static byte[] DrawPng(string text, int width, int height, Color background)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(background);
                    try
                    {
                        using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, height / 8f), GraphicsUnit.Pixel))
                        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, width, height), format);
                        }
                    }
                    catch (Exception)
                    {
                        // No font on this machine: the colored ground alone.
                    }
                }
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }
    }
}
