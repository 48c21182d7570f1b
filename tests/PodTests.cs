/*
 * Exercises PodClient against the pod side of StandInHost.Server: connecting by address or by a
 * proximity PIN address, listing and starting apps, trackpad input, volume and microphone state,
 * change events, disconnects, the saved pod list and QR links. The pod keeps a single UserJoined
 * record, so ConnectAsync clears it under the pod's Sync lock before connecting, and other direct
 * changes to the pod's fields are also made under Sync. NextAsync turns the next raise of a
 * ParamEventHandler event into a task, which the tests await through StandInHost.Within.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QRCoder;
using WhiteboardBase;
using Xunit;

namespace ClientVelvevo.Tests
{
    /// <summary>
    /// The pod jobs, through the pod client that AppBase hands on to, as ConnectToPodWindow2,
    /// AppsWindow, TrackPadWindow and MenuWindow call it.
    /// </summary>
    public class PodTests
    {
        private const string PodUrl = "http://localhost:8034/";

        private static async Task<PodClient> ConnectAsync(string url = PodUrl)
        {
            var server = StandInHost.Server;
            // Clearing UserJoined lets a new client join even if an earlier test left its client
            // on the pod.
            lock (server.Pod.Sync)
            {
                server.Pod.UserJoined = null;
            }
            // Clients made by this helper poll every 100 ms. The event tests below expect the
            // client to notice changes made directly on the pod within their wait.
            var client = new PodClient { PollInterval = TimeSpan.FromMilliseconds(100) };
            Exception error = null;
            // The error callback captures the exception, so a failed connect shows its message in
            // the assertion.
            Assert.True(await client.TryConnectAsync(url, CancellationToken.None, ex => error = ex), error?.Message);
            return client;
        }

        /// <summary>The address ConnectWithPin_Click builds from a typed PIN.</summary>
        private static string ProximityUrl(string pin)
        {
            var owner = OwnerCustomizations.Default;
            // With PIN 123-456 the query is s=r3&k=123-456&t= followed by the client type as a
            // number. The PIN goes in as typed, separator included.
            return $"{owner.ProximityServerUrl}?s=r3&k={pin}&t={(int)owner.ClientType}";
        }

        private static Task<T> NextAsync<T>(Action<ParamEventHandler<T>> subscribe)
        {
            var raised = new TaskCompletionSource<T>();
            // TrySetResult ignores later raises, so the task holds the first parameter after
            // subscribing. Callers must subscribe before they cause the change, or the raise can
            // be missed.
            subscribe((s, e) => raised.TrySetResult(e.Parameter));
            return StandInHost.Within(raised.Task);
        }

        [Fact]
        public async Task Connect_ByAddressAndByPin()
        {
            var client = await ConnectAsync();
            Assert.True(client.IsConnected);
            Assert.True(client.CanStartInstantMeeting);
            // The pod records the joining client by UHWIDEngine.UID, and stopping the client
            // clears that record.
            Assert.Equal(UHWIDEngine.UID, StandInHost.Server.Pod.UserJoined.UniqueId);
            await client.TryStopAsync();
            Assert.Null(StandInHost.Server.Pod.UserJoined);

            // Six digits with a limit of 7 give 123-456, a PIN that the proximity server is
            // expected to resolve.
            var typed = "123456".FormatToSerialString(3, "-", 7);
            client = await ConnectAsync(ProximityUrl(typed));
            Assert.True(client.IsConnected);
            await client.TryStopAsync();
        }

        [Fact]
        public async Task WrongPin_IsRefusedWithTheProximityServersError()
        {
            _ = StandInHost.Server;
            var client = new PodClient();
            Exception error = null;
            // An unknown PIN fails without connecting, and the callback receives a
            // ServiceException that carries the proximity server's code and message.
            Assert.False(await client.TryConnectAsync(ProximityUrl("999-999"), CancellationToken.None, ex => error = ex));
            Assert.False(client.IsConnected);
            var refused = Assert.IsType<ServiceException>(error);
            Assert.Equal("A404", refused.ErrorCode);
            Assert.Equal("No pod has this PIN.", refused.Message);

            // A null address also fails through the callback with a ServiceException;
            // TryConnectAsync does not throw.
            Assert.False(await client.TryConnectAsync(null, CancellationToken.None, ex => error = ex));
            Assert.IsType<ServiceException>(error);
        }

        [Fact]
        public async Task Apps_AreListedStartedAndAUrlOpened()
        {
            var client = await ConnectAsync();
            var apps = await client.TryGetApplicationsAsync();
            Assert.Contains("Browser", apps.Select(a => a.Name));

            // The event task is created before the app starts, so the state change that the start
            // raises cannot be missed.
            var sessionStarted = NextAsync<string>(h => client.SessionStateChanged += h);
            Assert.True(await client.TryStartApplicationAsync(apps.Single(a => a.Name == "Video meeting").Id));
            Assert.Equal("VideoMeetingRunning", await sessionStarted);
            Assert.Equal("VideoMeetingRunning", await client.TryGetSessionStateAsync());

            Assert.True(await client.TryOpenUriAsync("https://example.org/agenda"));
            Assert.Equal("https://example.org/agenda", StandInHost.Server.Pod.OpenedUri);
            // An unknown app id makes TryStartApplicationAsync return false instead of throwing.
            Assert.False(await client.TryStartApplicationAsync("no-such-app"));
            await client.TryStopAsync();
        }

        [Fact]
        public async Task TrackPadCalls_ReachThePod()
        {
            var client = await ConnectAsync();
            var pod = StandInHost.Server.Pod;
            var device = (JObject)await client.TryGetDeviceInfoAsync();
            // desktopResolution is read from the raw JObject and converted to a
            // System.Drawing.Point, with the width as X and the height as Y.
            var resolution = device.SelectToken("desktopResolution").ToObject<Point>();
            Assert.Equal(new Point(1920, 1080), resolution);

            // The pod's lists keep input from earlier tests, so their counts are taken first and
            // the assertions skip past them to the events this test added.
            int mice = pod.MouseEvents.Count, keys = pod.Keys.Count, scrolls = pod.Scrolls.Count;
            await client.TrySendMouseAsync(new MouseArgs { IsDown = true, IsRight = true });
            await client.TrySendMouseAsync(new MouseArgs { IsDown = false, IsRight = true });
            await client.TrySendAbsoluteMouseAsync(new MouseArgs { X = 200, Y = 100 });
            await client.TrySendMouseScrollAsync(new MouseScrollArgs { Y = -5 });
            // With IsRawKey, Input is sent as given. The second key is a plain character with
            // Shift set, and both keys arrive in the order sent.
            await client.TrySendKeyAsync(new KeyArgs { Input = "37", IsRawKey = true });
            await client.TrySendKeyAsync(new KeyArgs { Input = "a", Shift = true });
            var sent = pod.MouseEvents.Skip(mice).ToList();
            // Button presses arrive as relative events and the positioned move as an absolute
            // event, in the order sent.
            Assert.Equal(new[] { "relative", "relative", "absolute" }, sent.Select(m => m.Kind));
            Assert.True(sent[0].IsDown && sent[0].IsRight && !sent[1].IsDown);
            Assert.Equal(200, sent[2].X);
            Assert.Equal(-5, pod.Scrolls.Skip(scrolls).Single().Y);
            Assert.Equal(new[] { "37", "a" }, pod.Keys.Skip(keys).Select(k => k.Input));
            Assert.True(pod.Keys.Last().Shift);

            await client.TrySetVolumeAsync(30);
            Assert.Equal(30, await client.TryGetVolumeAsync());
            await client.TryToggleVolumeAsync(true);
            Assert.True(await client.TryGetToggleVolumeAsync());
            await client.TryToggleMicrophoneAsync(true);
            Assert.True(await client.TryGetToggleMicrophoneAsync());
            // A volume of 150 is refused with false, while 30 was accepted above.
            Assert.False(await client.TrySetVolumeAsync(150));

            // The counters are read first, as the input lists were, so that each action is checked
            // as exactly one increment.
            int focus = pod.PresentationFocusCount, shown = pod.ShowPodCount, switched = pod.TaskSwitcherCount, camera = pod.CameraToggleCount;
            await client.TryFocusPresentationAsync();
            await client.TryStopPresentationAsync();
            await client.TryShowPodAsync();
            await client.TryFireTaskSwitcherAsync();
            await client.TryToggleCameraAsync();
            await client.TryToggleScreenshareAsync();
            await client.TryEndSessionAsync();
            Assert.Equal(focus + 1, pod.PresentationFocusCount);
            // Stopping the presentation leaves its state at Hide, and ending the session returns
            // the session state to Free.
            Assert.Equal(PresentationState.Hide, (await client.TryGetPresentationAsync()).State);
            Assert.Equal(shown + 1, pod.ShowPodCount);
            Assert.Equal(switched + 1, pod.TaskSwitcherCount);
            Assert.Equal(camera + 1, pod.CameraToggleCount);
            Assert.Equal("Free", await client.TryGetSessionStateAsync());
            await client.TryStopAsync();
        }

        [Fact]
        public async Task ChangeOnThePod_RaisesItsEvent()
        {
            var client = await ConnectAsync();
            // The volume is read once before the subscriptions; the events awaited afterwards are
            // those caused by the values set below.
            await client.TryGetVolumeAsync();
            var volume = NextAsync<float>(h => client.VolumeChanged += h);
            var muted = NextAsync<bool>(h => client.MicrophoneMutedChanged += h);
            var pod = StandInHost.Server.Pod;
            // Both fields change inside one lock on Sync. The microphone flag is flipped, so its
            // new value differs from whatever it was before.
            lock (pod.Sync)
            {
                pod.Volume = 12;
                pod.MicrophoneMuted = !pod.MicrophoneMuted;
            }
            Assert.Equal(12f, await volume);
            // The expected mute value is read from the pod after the flip.
            Assert.Equal(pod.MicrophoneMuted, await muted);
            await client.TryStopAsync();
        }

        [Fact]
        public async Task Disconnect_RaisesIsConnectedChangedFalse()
        {
            var client = await ConnectAsync();
            var stopped = NextAsync<bool>(h => client.IsConnectedChanged += h);
            // The client's own stop raises IsConnectedChanged with false.
            await client.TryStopAsync();
            Assert.False(await stopped);
            Assert.False(client.IsConnected);

            // A pod another client takes is seen as gone on the next read of its state.
            client = await ConnectAsync();
            var lost = NextAsync<bool>(h => client.IsConnectedChanged += h);
            // No TryStopAsync is called here, so the false raise must come from the client's own
            // read of the pod once UserJoined names another client.
            lock (StandInHost.Server.Pod.Sync)
            {
                StandInHost.Server.Pod.UserJoined = new StandIn.PodUser { UniqueId = "another-client" };
            }
            Assert.False(await lost);
            Assert.False(client.IsConnected);
        }

        [Fact]
        public async Task Favourites_AreWrittenAndReadBack()
        {
            _ = StandInHost.Server;
            // As TryCheckPodAvailability probes a pod and AddPod_Click keeps it.
            PodInfo pod;
            using (var http = new HttpClient())
            {
                // The probe address is the pod URL with any query removed and the trailing slash
                // trimmed, plus /api/pod, and the JSON body is read into PodInfo.
                pod = await (await http.GetAsync(PodUrl.LeftToFirst("?", false).TrimEnd('/') + "/api/pod")).Content.ReadAsAsync<PodInfo>();
            }
            // InternalUrl and IsFavorite are set on the client side and must survive the round
            // trip through the file.
            pod.InternalUrl = PodUrl;
            pod.IsFavorite = true;
            // The pod list goes into a new folder under temp, so WriteTo has to create that
            // folder; the finally block deletes the whole folder.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "pod_list.json");
            try
            {
                FileUtils.WriteTo(path, new List<PodInfo> { pod });
                var read = Assert.Single(FileUtils.ReadFrom<List<PodInfo>>(path));
                Assert.Equal("Room 1", read.Name);
                Assert.Equal(PodUrl, read.InternalUrl);
                Assert.True(read.IsFavorite);
                Assert.Equal(pod.ServerUrl, read.ServerUrl);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }

        [Fact]
        public async Task QrCodeInAFrame_IsDecodedAndConnected()
        {
            _ = StandInHost.Server;
            lock (StandInHost.Server.Pod.Sync)
            {
                StandInHost.Server.Pod.UserJoined = null;
            }
            var link = ProximityUrl("123-456");
            Bitmap frame;
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M))
            {
                // The link is drawn as a PNG QR image at 8 pixels per module and loaded into a
                // Bitmap, which serves as the frame to decode.
                frame = new Bitmap(new MemoryStream(new PngByteQRCode(data).GetGraphic(8)));
            }
            var text = new QrCodeReader().Decode(frame);
            Assert.Equal(link, text);
            // GetQrType recognises the proximity link as a pod link but returns null for a bare
            // PIN.
            Assert.Equal(QrType.PodLink, QrCodeReader.GetQrType(text));
            Assert.Null(QrCodeReader.GetQrType("123-456"));

            // As QrWebCamControl connects a decoded code.
            var client = new PodClient();
            // The decoded text goes straight to TryConnectAsync with no error callback.
            Assert.True(await client.TryConnectAsync(text, CancellationToken.None, null));
            Assert.True(client.IsConnected);
            await client.TryStopAsync();
        }
    }
}
