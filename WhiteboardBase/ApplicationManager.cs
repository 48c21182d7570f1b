using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WhiteboardBase
{
    /// <summary>
    /// The user's settings, saved as JSON in the user's application-data folder whenever one of
    /// them changes; ScreenBounds and CurrentMeeting live only while the program runs.
    /// </summary>
    public class ApplicationManager : ObservableObject
    {
        private static ApplicationManager defaultManager;

        private readonly string path;
        private bool loading;

        private bool useCorporateServer;
        private string rmsServerUrl;
        private string rmsUserName;
        private string rmsUserPassword;
        private string username = Environment.UserName;
        private bool disableWebCam;
        private System.Drawing.Rectangle screenBounds;
        private Meeting currentMeeting = new Meeting();

        public ApplicationManager(string path)
        {
            this.path = path;
            this.rmsServerUrl = OwnerCustomizations.Default.RmsServerUrl;
            if (File.Exists(path))
            {
                this.loading = true;
                try
                {
                    JsonConvert.PopulateObject(File.ReadAllText(path), this);
                }
                finally
                {
                    this.loading = false;
                }
            }
        }

        public static ApplicationManager Default
        {
            get
            {
                if (defaultManager == null)
                {
                    defaultManager = new ApplicationManager(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        OwnerCustomizations.Default.AppName, "settings.json"));
                }
                return defaultManager;
            }
        }

        public bool UseCorporateServer { get => this.useCorporateServer; set => Set(ref this.useCorporateServer, value); }

        public string RmsServerUrl { get => this.rmsServerUrl; set => Set(ref this.rmsServerUrl, value); }

        public string RmsUserName { get => this.rmsUserName; set => Set(ref this.rmsUserName, value); }

        /// <summary>Kept only in memory, never written to the settings file.</summary>
        [JsonIgnore]
        public string RmsUserPassword { get => this.rmsUserPassword; set => Set(ref this.rmsUserPassword, value); }

        /// <summary>The name offered for a meeting when nobody is signed in.</summary>
        public string Username { get => this.username; set => Set(ref this.username, value); }

        public bool DisableWebCam { get => this.disableWebCam; set => Set(ref this.disableWebCam, value); }

        /// <summary>The bounds of the primary screen, in pixels, as the program last saw them.</summary>
        [JsonIgnore]
        public System.Drawing.Rectangle ScreenBounds { get => this.screenBounds; set => Set(ref this.screenBounds, value); }

        /// <summary>The meeting the user is in; a meeting with an empty Id when none.</summary>
        [JsonIgnore]
        public Meeting CurrentMeeting
        {
            get => this.currentMeeting;
            set => Set(ref this.currentMeeting, value ?? new Meeting());
        }

        public void ClearRmsAccount()
        {
            this.RmsUserName = null;
            this.RmsUserPassword = null;
        }

        public void Save()
        {
            FileUtils.WriteTo(this.path, this);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            var property = GetType().GetProperty(propertyName);
            if (!this.loading && property != null && !property.IsDefined(typeof(JsonIgnoreAttribute), false))
                Save();
        }
    }

    public enum ClientType
    {
        Unknown,
        Windows
    }

    /// <summary>
    /// What the owner of this build sets: the program's name and the servers it talks to. Read
    /// from OwnerSettings.json beside the program.
    /// </summary>
    public class OwnerCustomizations
    {
        private static OwnerCustomizations defaultCustomizations;

        public static OwnerCustomizations Default => defaultCustomizations ??
            (defaultCustomizations = FileUtils.ReadFrom<OwnerCustomizations>(FileUtils.GetAbsolutePath("{AppFolder}/OwnerSettings.json")));

        public string AppName { get; set; }

        public string RmsServerUrl { get; set; }

        public string ProximityServerUrl { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ClientType ClientType { get; set; }

        public string GoogleDriveApiUrl { get; set; }

        public string GoogleDriveAuthUrl { get; set; }

        public string OneDriveApiUrl { get; set; }

        public string OneDriveAuthUrl { get; set; }
    }

    /// <summary>
    /// The texts of the program, read from Strings/{language}.json beside it, English when the
    /// user's language has no file; a key with no text is returned as it is.
    /// </summary>
    public class LanguageDictionary
    {
        private static LanguageDictionary defaultDictionary;

        private readonly System.Collections.Generic.Dictionary<string, string> values;

        public LanguageDictionary(CultureInfo culture)
        {
            var file = FileUtils.GetAbsolutePath("{AppFolder}/Strings/" + culture.TwoLetterISOLanguageName + ".json");
            if (!File.Exists(file))
                file = FileUtils.GetAbsolutePath("{AppFolder}/Strings/en.json");
            this.values = FileUtils.ReadFrom<System.Collections.Generic.Dictionary<string, string>>(file);
        }

        public static LanguageDictionary Default => defaultDictionary ?? (defaultDictionary = new LanguageDictionary(CultureInfo.CurrentUICulture));

        public string GetValue(string key)
        {
            return this.values.TryGetValue(key, out var value) ? value : key;
        }
    }
}
