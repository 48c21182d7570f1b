using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace WhiteboardBase
{
    /// <summary>An error a server answered with: its code and its message.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(string errorCode, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    /// <summary>A bearer token of one of the servers the client signs in to.</summary>
    public class ServiceToken
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTimeOffset? ExpiresAt { get; set; }
    }

    /// <summary>Adds "Authorization: Bearer {token}" to each request.</summary>
    public class BearerDelegatingHandler : DelegatingHandler
    {
        private readonly string accessToken;

        public BearerDelegatingHandler(string accessToken)
        {
            this.accessToken = accessToken;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.accessToken);
            return base.SendAsync(request, cancellationToken);
        }
    }

    public static class HttpResponseExtensions
    {
        /// <summary>
        /// Reads the JSON body as <typeparamref name="T"/>; an unsuccessful answer throws a
        /// ServiceException with the ErrorCode and Message the server put in its body.
        /// </summary>
        public static async Task<T> ReadResultAsync<T>(this HttpResponseMessage response, CancellationToken cancel = default(CancellationToken))
        {
            await response.EnsureServiceSuccessAsync();
            return await response.Content.ReadAsAsync<T>(cancel);
        }

        public static async Task EnsureServiceSuccessAsync(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;
            string code = ((int)response.StatusCode).ToString(), message = response.ReasonPhrase;
            try
            {
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());
                code = (string)body["ErrorCode"] ?? code;
                message = (string)body["Message"] ?? message;
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }
            throw new ServiceException(code, message);
        }

        /// <summary>A file the server sent: its name, its bytes and its media type.</summary>
        public static async Task<Tuple<string, byte[], string>> ReadFileAsync(this HttpResponseMessage response)
        {
            await response.EnsureServiceSuccessAsync();
            return Tuple.Create(response.Content.Headers.ContentDisposition?.FileName?.Trim('"'),
                await response.Content.ReadAsByteArrayAsync(),
                response.Content.Headers.ContentType?.MediaType);
        }
    }

    public static class Utils
    {
        /// <summary>Shows a page in the user's browser.</summary>
        public static Action<string> OpenBrowser = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        /// <summary>
        /// Writes the QR code of <paramref name="text"/> as a PNG file in the temporary folder and
        /// returns its file URI; an existing file of the same text is written again when
        /// <paramref name="overwrite"/> is set.
        /// </summary>
        public static string QRCodeGenerate(string text, bool overwrite)
        {
            var path = FileUtils.GetAbsolutePath("{Temp}/qr_" + text.GetHashCode().ToString("x8") + ".png");
            if (overwrite || !File.Exists(path))
            {
                using (var generator = new QRCodeGenerator())
                using (var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
                {
                    FileUtils.WriteAllBytes(path, new PngByteQRCode(data).GetGraphic(10));
                }
            }
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>
        /// Runs a browser sign-in that comes back to this machine: listens on a free loopback
        /// port, shows the page that <paramref name="buildUrl"/> makes from the redirect address,
        /// and returns the redirect address with the query the sign-in brought back.
        /// </summary>
        public static async Task<Tuple<string, NameValueCollection>> AuthorizeInBrowserAsync(Func<string, string> buildUrl, CancellationToken cancel)
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var redirectUri = "http://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();
            try
            {
                using (cancel.Register(() => listener.Stop()))
                {
                    OpenBrowser(buildUrl(redirectUri));
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (cancel.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancel);
                    }
                    var page = Encoding.UTF8.GetBytes("<html><body>The sign-in is complete. You can close this window.</body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                    var query = context.Request.QueryString;
                    if (query["error"] != null)
                        throw new ServiceException(query["error"], query["error_description"] ?? query["error"]);
                    return Tuple.Create(redirectUri, query);
                }
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
