using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;

namespace MiveVik.Services;

public class UpdateService : IDisposable
{
    public static UpdateService Instance => _instance.Value;
    private static readonly Lazy<UpdateService> _instance = new(() => new UpdateService());

    private SparkleUpdater? _sparkle;
    private const string AppcastUrl = "https://updates.example/sparkle/win/MiveVikAppcast.xml";
    private const string EdPublicKey = "YOUR_ED25519_PUBLIC_KEY";

    public void Initialize()
    {
        // If the updater cannot be built, _sparkle stays null and CheckForUpdatesAsync returns
        // without doing anything.
        try
        {
            // Only downloaded installers are checked against the Ed25519 key. The appcast itself
            // is not verified.
            _sparkle = new SparkleUpdater(AppcastUrl, new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, EdPublicKey))
            {
                UIFactory = new NetSparkleUpdater.UI.WPF.UIFactory(),
                RelaunchAfterUpdate = true
            };

            // Start background loop with a forced initial check
            _sparkle.StartLoop(true, true);
        }
        catch { /* never crash on startup */ }
    }

    public async Task CheckForUpdatesAsync()
    {
        if (_sparkle == null) return;
        // The quiet check shows no UI of its own, so the update dialog below appears once, only
        // when an update is found. Every other status stays silent.
        var result = await _sparkle.CheckForUpdatesQuietly(false);
        if (result.Status == UpdateStatus.UpdateAvailable)
        {
            _sparkle.ShowUpdateNeededUI(result.Updates, isUpdateAlreadyDownloaded: false);
        }
    }

    public void Dispose() => _sparkle?.Dispose();
}
