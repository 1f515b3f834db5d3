// Stand-in for NetSparkleUpdater, which no registry here serves: only the members UpdateService
// uses. It reads the appcast and reports newer versions; it downloads and installs nothing.
using System.Net.Http;
using System.Reflection;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;

namespace NetSparkleUpdater.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        CouldNotDetermine
    }

    public enum SecurityMode
    {
        OnlyVerifySoftwareDownloads
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    /// <summary>
    /// Holds the key that downloads would be checked against; with OnlyVerifySoftwareDownloads the
    /// appcast itself is not checked, and this stand-in downloads nothing.
    /// </summary>
    public class Ed25519Checker(SecurityMode mode, string publicKey)
    {
        public SecurityMode SecurityMode { get; } = mode;
        public string PublicKey { get; } = publicKey;
    }
}

namespace NetSparkleUpdater
{
    /// <summary>One appcast item: an RSS item whose enclosure carries the url and version.</summary>
    public class AppCastItem
    {
        public required Version Version { get; init; }
        public required string DownloadLink { get; init; }
    }

    public class UpdateInfo
    {
        public UpdateStatus Status { get; init; }
        public List<AppCastItem> Updates { get; init; } = [];
    }

    public class SparkleUpdater : IDisposable
    {
        private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private readonly HttpClient _http = new();
        private readonly string _appcastUrl;
        private CancellationTokenSource? _loop;

        public SparkleUpdater(string appcastUrl, Ed25519Checker signatureVerifier)
        {
            _appcastUrl = appcastUrl;
            SignatureVerifier = signatureVerifier;
        }

        public Ed25519Checker SignatureVerifier { get; }
        public UI.WPF.UIFactory? UIFactory { get; set; }
        public bool RelaunchAfterUpdate { get; set; }

        /// <summary>
        /// Checks at start when asked (either flag), then once a day, showing the update box on the
        /// UI thread whenever a newer version is found.
        /// </summary>
        public void StartLoop(bool doInitialCheck, bool forceInitialCheck)
        {
            _loop?.Cancel();
            _loop = new CancellationTokenSource();
            var token = _loop.Token;
            var ui = SynchronizationContext.Current;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!doInitialCheck && !forceInitialCheck)
                        await Task.Delay(TimeSpan.FromDays(1), token);
                    while (!token.IsCancellationRequested)
                    {
                        var result = await CheckForUpdatesQuietly(false);
                        if (result.Status == UpdateStatus.UpdateAvailable)
                        {
                            if (ui != null) ui.Post(_ => ShowUpdateNeededUI(result.Updates, false), null);
                            else ShowUpdateNeededUI(result.Updates, false);
                        }
                        await Task.Delay(TimeSpan.FromDays(1), token);
                    }
                }
                catch (OperationCanceledException) { }
            }, token);
        }

        /// <summary>
        /// Reads the appcast and returns the items newer than the running program, showing no UI. A
        /// failed read or an unreadable appcast gives CouldNotDetermine.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions)
        {
            try
            {
                var xml = XDocument.Parse(await _http.GetStringAsync(_appcastUrl));
                var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version
                              ?? new Version(0, 0);
                var newer = new List<AppCastItem>();
                foreach (var item in xml.Descendants("item"))
                {
                    var enclosure = item.Element("enclosure");
                    var url = (string?)enclosure?.Attribute("url");
                    var version = (string?)enclosure?.Attribute(SparkleNs + "version");
                    if (url == null || !Version.TryParse(version, out var parsed) || parsed <= current)
                        continue;
                    newer.Add(new AppCastItem
                    {
                        Version = parsed,
                        DownloadLink = url
                    });
                }
                return new UpdateInfo
                {
                    Status = newer.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable,
                    Updates = newer.OrderByDescending(u => u.Version).ToList()
                };
            }
            catch (Exception)
            {
                return new UpdateInfo { Status = UpdateStatus.CouldNotDetermine };
            }
        }

        /// <summary>Shows the newest of the updates through the UI factory.</summary>
        public void ShowUpdateNeededUI(List<AppCastItem> updates, bool isUpdateAlreadyDownloaded)
        {
            var newest = updates.MaxBy(u => u.Version);
            if (newest != null)
                UIFactory?.ShowUpdateNeeded(newest);
        }

        public void Dispose()
        {
            _loop?.Cancel();
            _http.Dispose();
        }
    }
}
