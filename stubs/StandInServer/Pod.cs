// Stand-in for the room device ("pod": its HTTP control API and its UDP discovery answer, see
// Server.cs) and for the proximity server that turns a pod PIN into the pod's address. Used by the
// client's PodClient and ConnectToPodWindow2.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class PodApp
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The client connected to the pod.</summary>
    public class PodUser
    {
        public string UniqueId { get; set; }
        public string Name { get; set; }
    }

    public class PodDocument
    {
        public string DriveId { get; set; }
        public string Id { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
    }

    public class PodKey
    {
        public string Input { get; set; }
        public bool IsRawKey { get; set; }
        public bool Alt { get; set; }
        public bool Ctrl { get; set; }
        public bool Shift { get; set; }
    }

    public class PodMouse
    {
        /// <summary>"absolute" or "relative".</summary>
        public string Kind { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsDown { get; set; }
        public bool IsRight { get; set; }
    }

    public class PodScroll
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    /// <summary>The pod stand-in's state and API. Lock <see cref="Sync"/> to read the state while the server runs.</summary>
    public class PodStandIn
    {
        public const string VideoMeetingAppId = "videomeeting";

        private readonly StandInServer server;

        public PodStandIn(StandInServer server)
        {
            this.server = server;
        }

        public object Sync { get; } = new object();

        public string Name { get; set; } = "Room 1";
        public string Pin { get; set; } = "123-456";
        public bool CanStartInstantMeeting { get; set; } = true;
        public List<PodApp> Apps { get; } = new List<PodApp>
        {
            new PodApp { Id = "whiteboard", Name = "Whiteboard" },
            new PodApp { Id = "browser", Name = "Browser" },
            new PodApp { Id = VideoMeetingAppId, Name = "Video meeting" }
        };
        public int DesktopWidth { get; set; } = 1920;
        public int DesktopHeight { get; set; } = 1080;

        public PodUser UserJoined { get; set; }
        public double Volume { get; set; } = 50;
        public bool VolumeMuted { get; set; }
        public bool MicrophoneMuted { get; set; }
        public bool CameraOn { get; set; }
        public bool ScreenShareOn { get; set; }
        /// <summary>"Free", "HasCurrentMeeting" or "VideoMeetingRunning".</summary>
        public string SessionState { get; set; } = "Free";
        /// <summary>The id of the app started last; null when none runs.</summary>
        public string RunningApp { get; set; }
        /// <summary>The address last opened with /api/pod/open.</summary>
        public string OpenedUri { get; set; }
        /// <summary>"Hide", "PreloadSucceed", "PreloadFailed" or "ShowSucceed".</summary>
        public string PresentationState { get; set; } = "Hide";
        public PodDocument PresentationDocument { get; set; }
        /// <summary>"presentation" or "collaboration" while a document is shown; null otherwise.</summary>
        public string PresentationMode { get; set; }
        public int PresentationFocusCount { get; set; }
        public int CameraToggleCount { get; set; }
        public int ScreenShareToggleCount { get; set; }
        public List<PodKey> Keys { get; } = new List<PodKey>();
        public List<PodMouse> MouseEvents { get; } = new List<PodMouse>();
        public List<PodScroll> Scrolls { get; } = new List<PodScroll>();
        public int ShowPodCount { get; set; }
        public int TaskSwitcherCount { get; set; }

        private static string CompactPin(string pin) => new string((pin ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());

        private object Info(string serverUrl) => new
        {
            Name,
            ServerUrl = serverUrl,
            BleProximityEnabled = false,
            CanStartInstantMeeting,
            UserJoined = UserJoined == null ? null : new { UserJoined.UniqueId, UserJoined.Name }
        };

        private Reply State() => Reply.Json(new
        {
            Volume,
            VolumeMuted,
            MicrophoneMuted,
            SessionState,
            Presentation = new
            {
                State = PresentationState,
                Document = PresentationDocument == null ? null : new
                {
                    PresentationDocument.DriveId,
                    PresentationDocument.Id,
                    PresentationDocument.FileName,
                    PresentationDocument.Url
                }
            },
            UserJoined = UserJoined == null ? null : new { UserJoined.UniqueId, UserJoined.Name }
        });

        /// <summary>The proximity server: GET /?s=r3&amp;k=PIN&amp;t=N.</summary>
        public Reply HandleProximity(Request r)
        {
            if (!r.Is("GET"))
                return null;
            if (r.Query["s"] != "r3")
                throw ServiceError.BadRequest("Unknown request kind s=" + r.Query["s"] + ".");
            lock (Sync)
            {
                var pin = CompactPin(r.Query["k"]);
                if (pin.Length == 0 || pin != CompactPin(Pin))
                    throw new ServiceError(404, "A404", "No pod has this PIN.");
                return Reply.Json(Info("http://" + r.HostName + ":" + this.server.PodPort + "/"));
            }
        }

        public Reply Handle(Request r)
        {
            if (r.Segments.Length < 2 || !r.Segments[0].Equals("api", StringComparison.OrdinalIgnoreCase)
                || !r.Segments[1].Equals("pod", StringComparison.OrdinalIgnoreCase))
                return null;
            var command = string.Join("/", r.Segments.Skip(2)).ToLowerInvariant();
            lock (Sync)
            {
                if (r.Method == "GET")
                {
                    switch (command)
                    {
                        case "":
                            return Reply.Json(Info("http://" + r.Host + "/"));
                        case "state":
                            return State();
                        case "apps":
                            return Reply.Json(Apps.Select(a => new { a.Id, a.Name }));
                        case "device":
                            return Reply.Json(new JObject { ["name"] = Name, ["desktopResolution"] = DesktopWidth + ", " + DesktopHeight });
                    }
                    return null;
                }
                if (r.Method != "POST")
                    return null;
                switch (command)
                {
                    case "connect":
                    {
                        var uniqueId = r.Required("UniqueId");
                        if (UserJoined != null && !string.Equals(UserJoined.UniqueId, uniqueId, StringComparison.OrdinalIgnoreCase))
                            throw new ServiceError(409, "A409", "The pod is in use.");
                        UserJoined = new PodUser { UniqueId = uniqueId, Name = r.Str("Name") };
                        return Reply.Json(Info("http://" + r.Host + "/"));
                    }
                    case "disconnect":
                        if (UserJoined != null && string.Equals(UserJoined.UniqueId, r.Str("UniqueId"), StringComparison.OrdinalIgnoreCase))
                            UserJoined = null;
                        return Reply.Empty();
                    case "apps/start":
                    {
                        var id = r.Required("Id");
                        var app = Apps.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase))
                            ?? throw ServiceError.NotFound("AppNotFound", "The pod has no app " + id + ".");
                        RunningApp = app.Id;
                        SessionState = app.Id == VideoMeetingAppId ? "VideoMeetingRunning" : "HasCurrentMeeting";
                        return State();
                    }
                    case "open":
                    {
                        Uri uri;
                        if (!Uri.TryCreate(r.Str("Uri") ?? "", UriKind.Absolute, out uri))
                            throw ServiceError.BadRequest("Uri must be an absolute address.");
                        OpenedUri = r.Str("Uri");
                        SessionState = "HasCurrentMeeting";
                        return State();
                    }
                    case "presentation/onedrive":
                    case "collaboration/onedrive":
                        Present(this.server.OneDrive, r.Str("DriveId"), r.Str("Id"), r.Str("AccessToken") ?? "", r, command.StartsWith("presentation") ? "presentation" : "collaboration");
                        return State();
                    case "presentation/googledrive":
                    case "collaboration/googledrive":
                        Present(this.server.Google, null, r.Str("Id"), null, r, command.StartsWith("presentation") ? "presentation" : "collaboration");
                        return State();
                    case "presentation/stop":
                        PresentationState = "Hide";
                        PresentationDocument = null;
                        PresentationMode = null;
                        return State();
                    case "presentation/focus":
                        PresentationFocusCount++;
                        return State();
                    case "session/end":
                        SessionState = "Free";
                        RunningApp = null;
                        PresentationState = "Hide";
                        PresentationDocument = null;
                        PresentationMode = null;
                        return State();
                    case "volume":
                    {
                        var value = r.Number("Value") ?? throw ServiceError.BadRequest("Value is required.");
                        if (value < 0 || value > 100)
                            throw new ServiceError(400, "InvalidVolume", "The volume goes from 0 to 100.");
                        Volume = value;
                        return State();
                    }
                    case "volume/mute":
                        VolumeMuted = r.Bool("Muted") ?? throw ServiceError.BadRequest("Muted is required.");
                        return State();
                    case "microphone/mute":
                        MicrophoneMuted = r.Bool("Muted") ?? throw ServiceError.BadRequest("Muted is required.");
                        return State();
                    case "camera/toggle":
                        CameraOn = !CameraOn;
                        CameraToggleCount++;
                        return State();
                    case "screenshare/toggle":
                        ScreenShareOn = !ScreenShareOn;
                        ScreenShareToggleCount++;
                        return State();
                    case "key":
                        Keys.Add(new PodKey
                        {
                            Input = r.Str("Input"),
                            IsRawKey = r.Bool("IsRawKey") ?? false,
                            Alt = r.Bool("Alt") ?? false,
                            Ctrl = r.Bool("Ctrl") ?? false,
                            Shift = r.Bool("Shift") ?? false
                        });
                        return State();
                    case "mouse/absolute":
                    case "mouse/relative":
                        MouseEvents.Add(new PodMouse
                        {
                            Kind = command.Substring(6),
                            X = r.Number("X") ?? 0,
                            Y = r.Number("Y") ?? 0,
                            IsDown = r.Bool("IsDown") ?? false,
                            IsRight = r.Bool("IsRight") ?? false
                        });
                        return State();
                    case "mouse/scroll":
                        Scrolls.Add(new PodScroll { X = (int)(r.Number("X") ?? 0), Y = (int)(r.Number("Y") ?? 0) });
                        return State();
                    case "show":
                        ShowPodCount++;
                        return State();
                    case "taskswitcher":
                        TaskSwitcherCount++;
                        return State();
                }
                return null;
            }
        }

        /// <summary>
        /// Reads the file from the drive stand-in (with <paramref name="accessToken"/> when not null)
        /// and shows it, or records PreloadFailed.
        /// </summary>
        private void Present(DriveStandIn drive, string driveId, string id, string accessToken, Request r, string mode)
        {
            var item = drive.FindFileForPod(id, driveId, accessToken);
            PresentationMode = mode;
            if (item == null)
            {
                PresentationState = "PreloadFailed";
                PresentationDocument = new PodDocument { DriveId = driveId, Id = id };
                return;
            }
            PresentationState = "ShowSucceed";
            PresentationDocument = new PodDocument
            {
                DriveId = item.DriveId,
                Id = item.Id,
                FileName = item.Name,
                Url = "http://" + r.HostName + ":" + drive.Port + "/drive/items/" + item.Id + "/content"
            };
        }
    }
}
