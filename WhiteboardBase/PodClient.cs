/*
 * Drives a room device over HTTP with JSON. Connecting posts this machine's id and user name to
 * the pod, and each command then posts to /api/pod/<command> while the pod answers with its state.
 * A background loop also re-reads that state every PollInterval. Every answered state passes
 * through Apply, which compares it with the last state kept and raises one event for each changed
 * value. The connected pod is the shared state: commands need it, and Disconnected clears it only
 * for the pod it was handed. Failures are logged and turned into false, null or zero, or for
 * connecting handed to onError, rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WhiteboardBase
{
    /// <summary>The connection to a room device ("pod") and its remote control.</summary>
    public interface IPodClient
    {
        event ParamEventHandler<bool> IsConnectedChanged;
        event ParamEventHandler<float> VolumeChanged;
        event ParamEventHandler<bool> VolumeMutedChanged;
        event ParamEventHandler<bool> MicrophoneMutedChanged;
        event ParamEventHandler<PresentationQuery> DocumentPresentationChanged;
        event ParamEventHandler<string> SessionStateChanged;

        bool IsConnected { get; }

        /// <summary>Whether the connected pod can start a meeting now; true while no pod is connected.</summary>
        bool CanStartInstantMeeting { get; }

        Task<bool> TryConnectAsync(string url, CancellationToken cancel, Action<Exception> onError);

        Task TryStopAsync();

        Task<List<PodApplication>> TryGetApplicationsAsync();

        Task<bool> TryStartApplicationAsync(string id);

        Task<bool> TryOpenUriAsync(string uri);

        Task<bool> TryStartOneDrivePresentationAsync(DocumentInfo document);

        Task<bool> TryStartGoogleDrivePresentationAsync(GoogleDriveItem item);

        Task<bool> TryStartOneDriveCollaborationAsync(DocumentInfo document);

        Task<bool> TryStartGoogleDriveCollaborationAsync(GoogleDriveItem item);

        Task<PresentationQuery> TryGetPresentationAsync();

        Task<bool> TryStopPresentationAsync();

        Task<bool> TryFocusPresentationAsync();

        Task<string> TryGetSessionStateAsync();

        Task<bool> TryEndSessionAsync();

        /// <summary>The pod's device info as JSON, desktopResolution among it.</summary>
        Task<object> TryGetDeviceInfoAsync();

        Task<float> TryGetVolumeAsync();

        Task<bool> TrySetVolumeAsync(float volume);

        Task<bool> TryGetToggleVolumeAsync();

        Task<bool> TryToggleVolumeAsync(bool muted);

        Task<bool> TryGetToggleMicrophoneAsync();

        Task<bool> TryToggleMicrophoneAsync(bool muted);

        Task<bool> TryToggleCameraAsync();

        Task<bool> TryToggleScreenshareAsync();

        Task<bool> TrySendKeyAsync(KeyArgs key);

        Task<bool> TrySendAbsoluteMouseAsync(MouseArgs mouse);

        Task<bool> TrySendMouseAsync(MouseArgs mouse);

        Task<bool> TrySendMouseScrollAsync(MouseScrollArgs scroll);

        Task<bool> TryShowPodAsync();

        Task<bool> TryFireTaskSwitcherAsync();
    }

    /// <summary>
    /// Talks HTTP with JSON to the connected pod. Each command answers the pod's state, and the
    /// state is read again every PollInterval while connected; every change the client learns of
    /// raises its event, on the thread that created the client. A failed call is logged and gives
    /// false or nothing; a pod that stops answering, or that another client took, is disconnected.
    /// </summary>
    public class PodClient : IPodClient
    {
        /// <summary>
        /// Captured when the client is constructed, so events are posted back to the creating
        /// thread; on a thread without a context this is null and handlers run on whatever thread
        /// raised them.
        /// </summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        /// <summary>
        /// One client is shared by every call; a pod that gives no answer within 10 seconds makes
        /// the call throw, which the Try methods log and turn into failure.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Non-null exactly while connected; IsConnected, Url and Apply all read it, and only
        /// TryConnectAsync and Disconnected change it.
        /// </summary>
        private PodInfo pod;
        /// <summary>
        /// The last state the pod answered; null right after connecting or disconnecting, so the
        /// next state read is kept as a baseline and raises no change events.
        /// </summary>
        private PodState state;
        /// <summary>
        /// One source per connection; Disconnected cancels it to end that connection's poll loop.
        /// </summary>
        private CancellationTokenSource pollCTS;

        public event ParamEventHandler<bool> IsConnectedChanged;
        public event ParamEventHandler<float> VolumeChanged;
        public event ParamEventHandler<bool> VolumeMutedChanged;
        public event ParamEventHandler<bool> MicrophoneMutedChanged;
        public event ParamEventHandler<PresentationQuery> DocumentPresentationChanged;
        public event ParamEventHandler<string> SessionStateChanged;

        /// <summary>
        /// Read on every pass of the poll loop, so a change takes effect at the next wait.
        /// </summary>
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

        public bool IsConnected => this.pod != null;

        public bool CanStartInstantMeeting => this.pod?.CanStartInstantMeeting ?? true;

        /// <summary>
        /// Connects to the pod at <paramref name="url"/>: its server address, or an address with a
        /// query (the proximity server's PIN lookup, a pod's stored address) that answers the pod's
        /// info. On failure <paramref name="onError"/> gets the error and false is returned.
        /// </summary>
        public async Task<bool> TryConnectAsync(string url, CancellationToken cancel, Action<Exception> onError)
        {
            try
            {
                // Inside the try, so an empty address reaches onError as a not-found error and
                // false is returned.
                if (string.IsNullOrEmpty(url))
                    throw new ServiceException("A404", "Pod not found");
                // A query marks the address as a lookup: the pod info it answers supplies the
                // ServerUrl that replaces url.
                if (url.Contains("?"))
                    url = (await (await this.http.GetAsync(url, cancel)).ReadResultAsync<PodInfo>(cancel)).ServerUrl;
                // Any earlier pod is disconnected first, raising IsConnectedChanged with false; if
                // this attempt then fails, the client stays disconnected.
                await TryStopAsync();
                var connected = await (await this.http.PostAsJsonAsync(url.TrimEnd('/') + "/api/pod/connect", new PodUser
                {
                    UniqueId = UHWIDEngine.UID,
                    Name = RmsService.Default.User?.DisplayName ?? ApplicationManager.Default.Username
                }, cancel)).ReadResultAsync<PodInfo>(cancel);
                // A cancel that arrives after the pod accepted still ends in failure here, before
                // any field is set.
                cancel.ThrowIfCancellationRequested();
                // The address is kept as given; every later path trims a trailing slash off it.
                connected.ServerUrl = url;
                this.pod = connected;
                this.state = null;
                this.pollCTS = new CancellationTokenSource();
                // Order matters: pod is set before the state read because Url needs it, and the
                // state is read before polling starts so the loop has a baseline to compare
                // against.
                Raise(IsConnectedChanged, true);
                await TryReadStateAsync();
                PollAsync(this.pollCTS.Token).Forget(true);
                return true;
            }
            catch (Exception ex)
            {
                // onError may be null, in which case the failure shows only as false.
                onError?.Invoke(ex);
                return false;
            }
        }

        public async Task TryStopAsync()
        {
            // Captured so the disconnect request and Disconnected target this pod even if another
            // connection replaces it during the await.
            var stopped = this.pod;
            if (stopped == null)
                return;
            try
            {
                // A failed request is only logged; the local disconnect below still happens.
                await (await this.http.PostAsJsonAsync(stopped.ServerUrl.TrimEnd('/') + "/api/pod/disconnect", new PodUser { UniqueId = UHWIDEngine.UID }))
                    .EnsureServiceSuccessAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            Disconnected(stopped);
        }

        public Task<List<PodApplication>> TryGetApplicationsAsync() => TryGetAsync<List<PodApplication>>("apps");

        public Task<bool> TryStartApplicationAsync(string id) => TrySendAsync("apps/start", new PodApplication { Id = id });

        public Task<bool> TryOpenUriAsync(string uri) => TrySendAsync("open", new { Uri = uri });

        public Task<bool> TryStartOneDrivePresentationAsync(DocumentInfo document) => TrySendAsync("presentation/onedrive", document);

        public Task<bool> TryStartGoogleDrivePresentationAsync(GoogleDriveItem item) => TrySendAsync("presentation/googledrive", item);

        public Task<bool> TryStartOneDriveCollaborationAsync(DocumentInfo document) => TrySendAsync("collaboration/onedrive", document);

        public Task<bool> TryStartGoogleDriveCollaborationAsync(GoogleDriveItem item) => TrySendAsync("collaboration/googledrive", item);

        /// <summary>
        /// Getters like this read a fresh state, so calling them also raises events for whatever
        /// changed since the last read.
        /// </summary>
        public async Task<PresentationQuery> TryGetPresentationAsync() => (await TryReadStateAsync())?.Presentation;

        public Task<bool> TryStopPresentationAsync() => TrySendAsync("presentation/stop", null);

        public Task<bool> TryFocusPresentationAsync() => TrySendAsync("presentation/focus", null);

        public async Task<string> TryGetSessionStateAsync() => (await TryReadStateAsync())?.SessionState;

        public Task<bool> TryEndSessionAsync() => TrySendAsync("session/end", null);

        /// <summary>
        /// The JSON is returned as a JObject typed as object; null when the read fails.
        /// </summary>
        public async Task<object> TryGetDeviceInfoAsync() => await TryGetAsync<JObject>("device");

        /// <summary>
        /// A failed read gives 0, which callers cannot tell apart from a real volume of 0.
        /// </summary>
        public async Task<float> TryGetVolumeAsync() => (await TryReadStateAsync())?.Volume ?? 0;

        public Task<bool> TrySetVolumeAsync(float volume) => TrySendAsync("volume", new { Value = volume });

        public async Task<bool> TryGetToggleVolumeAsync() => (await TryReadStateAsync())?.VolumeMuted ?? false;

        public Task<bool> TryToggleVolumeAsync(bool muted) => TrySendAsync("volume/mute", new { Muted = muted });

        public async Task<bool> TryGetToggleMicrophoneAsync() => (await TryReadStateAsync())?.MicrophoneMuted ?? false;

        public Task<bool> TryToggleMicrophoneAsync(bool muted) => TrySendAsync("microphone/mute", new { Muted = muted });

        public Task<bool> TryToggleCameraAsync() => TrySendAsync("camera/toggle", null);

        public Task<bool> TryToggleScreenshareAsync() => TrySendAsync("screenshare/toggle", null);

        public Task<bool> TrySendKeyAsync(KeyArgs key) => TrySendAsync("key", key);

        public Task<bool> TrySendAbsoluteMouseAsync(MouseArgs mouse) => TrySendAsync("mouse/absolute", mouse);

        public Task<bool> TrySendMouseAsync(MouseArgs mouse) => TrySendAsync("mouse/relative", mouse);

        public Task<bool> TrySendMouseScrollAsync(MouseScrollArgs scroll) => TrySendAsync("mouse/scroll", scroll);

        public Task<bool> TryShowPodAsync() => TrySendAsync("show", null);

        public Task<bool> TryFireTaskSwitcherAsync() => TrySendAsync("taskswitcher", null);

        private string Url(string path)
        {
            // Throws when no pod is connected; TrySendAsync and TryGetAsync catch this, so a
            // command without a pod is logged and gives false or null.
            var connected = this.pod ?? throw new InvalidOperationException("No pod is connected.");
            return connected.ServerUrl.TrimEnd('/') + "/api/pod/" + path;
        }

        /// <summary>Posts a command; the pod answers its new state.</summary>
        private async Task<bool> TrySendAsync(string command, object body)
        {
            try
            {
                // A null body is sent as an empty JSON object; the state the pod answers goes
                // through Apply, which may raise events or disconnect.
                Apply(await (await this.http.PostAsJsonAsync(Url(command), body ?? new object())).ReadResultAsync<PodState>());
                return true;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return false;
            }
        }

        private async Task<PodState> TryReadStateAsync()
        {
            var read = await TryGetAsync<PodState>("state");
            // A failed read gives null without touching the kept state.
            return read == null ? null : Apply(read);
        }

        /// <summary>Reads what the pod answers at <paramref name="path"/>; null when that fails.</summary>
        private async Task<T> TryGetAsync<T>(string path) where T : class
        {
            try
            {
                return await (await this.http.GetAsync(Url(path))).ReadResultAsync<T>();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return null;
            }
        }

        private async Task PollAsync(CancellationToken cancel)
        {
            // Captured so the loop keeps polling the pod it was started for, and any disconnect it
            // causes targets only that pod.
            var polled = this.pod;
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    // The wait comes first because TryConnectAsync already read the initial state.
                    await Task.Delay(this.PollInterval, cancel);
                    Apply(await (await this.http.GetAsync(polled.ServerUrl.TrimEnd('/') + "/api/pod/state", cancel)).ReadResultAsync<PodState>(cancel));
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                    // Any other failure, such as an unreachable pod or an error answer, ends the
                    // connection.
                    Disconnected(polled);
                    return;
                }
            }
        }

        /// <summary>Takes the state the pod answered and raises an event for each value that changed.</summary>
        private PodState Apply(PodState newState)
        {
            var connected = this.pod;
            // States arriving after a disconnect are returned to the caller but not kept.
            if (connected == null)
                return newState;
            // Compared with this machine's id, ignoring case; a null UserJoined or another
            // client's id means this client no longer holds the pod.
            if (!string.Equals(newState.UserJoined?.UniqueId, UHWIDEngine.UID, StringComparison.OrdinalIgnoreCase))
            {
                Disconnected(connected);
                return newState;
            }
            var old = this.state;
            this.state = newState;
            // The first state after connecting is only stored as the baseline.
            if (old == null)
                return newState;
            if (old.Volume != newState.Volume)
                Raise(VolumeChanged, newState.Volume);
            if (old.VolumeMuted != newState.VolumeMuted)
                Raise(VolumeMutedChanged, newState.VolumeMuted);
            if (old.MicrophoneMuted != newState.MicrophoneMuted)
                Raise(MicrophoneMutedChanged, newState.MicrophoneMuted);
            if (old.SessionState != newState.SessionState)
                Raise(SessionStateChanged, newState.SessionState);
            // PresentationQuery has no value equality, so the two are compared as serialized JSON;
            // two null presentations serialize alike and raise nothing.
            if (JsonConvert.SerializeObject(old.Presentation) != JsonConvert.SerializeObject(newState.Presentation))
                Raise(DocumentPresentationChanged, newState.Presentation);
            return newState;
        }

        private void Disconnected(PodInfo disconnected)
        {
            // The pod field is cleared only while it still holds the given pod; if another
            // disconnect or a newer connection already changed it, nothing is raised. This way
            // IsConnectedChanged(false) is raised once per connection.
            if (Interlocked.CompareExchange(ref this.pod, null, disconnected) != disconnected)
                return;
            // Stops that connection's poll loop and makes its pending delay throw the filtered
            // cancellation.
            this.pollCTS?.TryCancel();
            this.state = null;
            Raise(IsConnectedChanged, false);
        }

        private void Raise<T>(ParamEventHandler<T> handler, T value)
        {
            // A null handler means nobody subscribed.
            if (handler == null)
                return;
            // The value is captured in the posted closure, and the handler runs later on the
            // creating thread.
            if (this.context != null)
                this.context.Post(_ => handler(this, new ParamEventArgs<T>(value)), null);
            else
                handler(this, new ParamEventArgs<T>(value));
        }
    }
}
