/*
 * Runs one LUT capture at a time through ResolveConnector and reports progress through State and
 * StateChanged. CaptureAsync guards entry with a one-slot semaphore and hands off to
 * CaptureInternalAsync. That method validates the output folder, builds a TriggerContent and
 * connects. It may run a pre-flight scan whose dialog is shown on the WPF dispatcher. It then
 * either captures through the connector's auto-disable call, or writes a trigger file, enables the
 * node, waits for the file to be deleted and disables the node. Both paths finish in
 * HandleSuccess, and failures become Error results instead of exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MiveVik.Models;

namespace MiveVik.Services
{
    public class CaptureService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the instance on first access, so
        /// every caller shares one lock, one State and one suppression flag.
        /// </summary>
        private static readonly Lazy<CaptureService> _instance =
            new(() => new CaptureService());

        private readonly ResolveConnector _connector = ResolveConnector.Instance;
        /// <summary>
        /// Count and maximum of 1 make this a mutex that, unlike a lock statement, can be held
        /// across awaits.
        /// </summary>
        private readonly SemaphoreSlim _captureLock = new(1, 1);
        /// <summary>
        /// Once the dialog's suppress option sets this, later captures skip the pre-flight scan for
        /// the life of the instance; nothing in this class sets it back to false.
        /// </summary>
        private bool _suppressPreflightWarning;

        public static CaptureService Instance => _instance.Value;
        public CaptureState State { get; private set; } = CaptureState.Idle;
        public string LastCapturedFile { get; private set; }

        /// <summary>
        /// Raised synchronously from SetState on whichever thread is running the capture at that
        /// point; the message is empty for Idle.
        /// </summary>
        public event Action<CaptureState, string> StateChanged;

        /// <summary>
        /// A call that arrives while another capture runs does not wait: it gets a failed result
        /// with State Idle, and State and StateChanged are left untouched.
        /// </summary>
        public async Task<CaptureResult> CaptureAsync(CaptureSettings settings = null)
        {
            // Atomic check-and-acquire: returns false immediately if lock is held
            if (!await _captureLock.WaitAsync(0))
            {
                return new CaptureResult { Success = false, Message = "Capture already in progress", State = CaptureState.Idle };
            }
            try
            {
                return await CaptureInternalAsync(settings);
            }
            finally
            {
                // Released in finally so the slot frees even if an exception escapes, such as one
                // thrown by a StateChanged handler before CaptureInternalAsync's try block.
                _captureLock.Release();
            }
        }

        private async Task<CaptureResult> CaptureInternalAsync(CaptureSettings settings)
        {
            settings ??= CaptureSettings.Instance;

            // Set before validation, so subscribers see Capturing even when the directory check
            // fails at once and switches the state to Error.
            SetState(CaptureState.Capturing, "Capturing...");

            try
            {
                // Pre-validation
                if (string.IsNullOrEmpty(settings.OutputDirectory))
                    throw new CaptureException("No output directory configured");

                if (!Directory.Exists(settings.OutputDirectory))
                    throw new CaptureException($"Output directory does not exist: {settings.OutputDirectory}");

                var filename = settings.GenerateFilename();
                // For example, directory Luts and filename Shot_01 give Luts\Shot_01.cube; the
                // bare filename is kept for the DRX export and the result messages.
                var outputPath = Path.Combine(settings.OutputDirectory, filename + ".cube");

                // Zero or negative quality, an empty title or description, and UseCustomPrecision
                // false each map to null. The description test reads LutDescription, but the value
                // sent is GenerateDescription()'s output.
                var triggerContent = new TriggerContent
                {
                    OutputPath = outputPath,
                    LutQuality = settings.LutQuality > 0 ? settings.LutQuality : null,
                    LutTitle = !string.IsNullOrEmpty(settings.LutTitle) ? settings.LutTitle : null,
                    LutDescription = !string.IsNullOrEmpty(settings.LutDescription) ? settings.GenerateDescription() : null,
                    DecimalPrecision = settings.UseCustomPrecision ? settings.DecimalPrecision : null,
                    ClampOutput01 = settings.ClampOutput01
                };

                // Validate Resolve connection
                var fusionscriptPath = settings.ResolveFusionscriptPath;
                var nodeGraphType = (int)settings.NodeGraphType;
                // Connect runs before the scan and before any trigger file exists, so a connection
                // failure goes to the catch with nothing written yet.
                await _connector.Connect(fusionscriptPath);

                // Pre-flight scan: warn about nodes that would corrupt the capture
                if (settings.PreflightScanEnabled && !_suppressPreflightWarning)
                {
                    var warnings = await _connector.PreflightScan(fusionscriptPath, nodeGraphType);
                    if (warnings.Count > 0)
                    {
                        // Auto-disable is offered only when no warning has Tier "legacy"; a single
                        // legacy warning removes that option.
                        bool hasAutoDisable = !warnings.Any(w => w.Tier == "legacy");
                        // The modal dialog has to be created on the UI thread, so it runs through
                        // the application dispatcher while this capture waits, still holding the
                        // semaphore.
                        Views.PreflightChoice choice = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            var dialog = new Views.PreflightWarningDialog(warnings, hasAutoDisable);
                            dialog.ShowDialog();
                            if (dialog.SuppressWarning)
                                _suppressPreflightWarning = true;
                            return dialog.Choice;
                        });

                        // Any choice other than Cancel or AutoDisable leaves the switch and
                        // continues with the trigger-file capture below.
                        switch (choice)
                        {
                            case Views.PreflightChoice.Cancel:
                                // Cancel ends as Idle rather than Error, and there is no trigger
                                // file to remove because none has been written yet.
                                SetState(CaptureState.Idle, "");
                                return new CaptureResult { Success = false, Message = "Cancelled", State = CaptureState.Idle };

                            case Views.PreflightChoice.AutoDisable:
                                // No trigger file on this path: the trigger text is UTF-8 encoded,
                                // Base64'd and passed to the connector, and success is then judged
                                // by HandleSuccess's file check.
                                var triggerString = TriggerFileManager.BuildTriggerString(triggerContent);
                                var triggerBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(triggerString));
                                await _connector.CaptureWithAutoDisable(triggerBase64, fusionscriptPath);
                                return await HandleSuccess(outputPath, filename, settings);
                        }
                    }
                }

                // Write trigger file
                TriggerFileManager.WriteTriggerFile(triggerContent);

                // Enable Hald Film node -> triggers LUT render
                await _connector.EnableNode(settings.HaldNodeLabel, fusionscriptPath, nodeGraphType);

                // Wait for Resolve to consume trigger (renders LUT, then deletes trigger)
                var deleted = await TriggerFileManager.WaitForDeletion(TimeSpan.FromSeconds(5));

                // Disable Hald Film node
                await _connector.DisableNode(settings.HaldNodeLabel, fusionscriptPath, nodeGraphType);

                // The node is already disabled before the timeout is judged. After 5 s without
                // deletion, the leftover trigger is removed and the thrown exception ends the
                // capture as Error in the catch below.
                if (!deleted)
                {
                    // Clean up leftover trigger file
                    try { TriggerFileManager.DeleteTriggerFile(); } catch { }
                    throw new CaptureException("Capture timed out - ensure LUT Generator node is in the chain");
                }

                return await HandleSuccess(outputPath, filename, settings);
            }
            catch (Exception ex)
            {
                // Always clean up trigger file on error to prevent stale triggers
                try { TriggerFileManager.DeleteTriggerFile(); } catch { }

                // CaptureException text is shown unchanged; any other exception gets a prefix,
                // e.g. "Access denied" becomes "Unexpected error: Access denied".
                var msg = ex is CaptureException ? ex.Message : $"Unexpected error: {ex.Message}";
                SetState(CaptureState.Error, msg);
                return new CaptureResult { Success = false, Message = msg, State = CaptureState.Error };
            }
        }

        /// <summary>
        /// Shared end of both capture paths: success is judged by the .cube file existing, not by
        /// anything the connector returned.
        /// </summary>
        private async Task<CaptureResult> HandleSuccess(string outputPath, string filename, CaptureSettings settings)
        {
            if (!File.Exists(outputPath))
            {
                SetState(CaptureState.Error, "LUT file was not created");
                return new CaptureResult { Success = false, Message = "LUT file was not created", State = CaptureState.Error };
            }

            // Increment CDL description version number after successful capture
            settings.IncrementVersion();

            LastCapturedFile = outputPath;

            // Check for parse warnings from LUT generator node
            var warningMessage = TriggerFileManager.ReadAndDeleteResponseFile();

            // Export DRX alongside CUBE
            string drxPath = null;
            string drxError = null;
            // DRX and refresh problems never fail the capture: DRX errors only change the message,
            // and refresh errors are dropped.
            if (settings.ExportDrx)
            {
                // An empty DrxOutputDirectory puts the DRX next to the .cube.
                var drxDir = !string.IsNullOrEmpty(settings.DrxOutputDirectory)
                    ? settings.DrxOutputDirectory
                    : settings.OutputDirectory;
                try
                {
                    drxPath = await _connector.ExportDrx(drxDir, filename, settings.ResolveFusionscriptPath);
                    if (drxPath == null)
                        drxError = "DRX export failed";
                }
                catch (Exception drxEx)
                {
                    drxError = $"DRX failed: {drxEx.Message}";
                }
            }

            // Refresh LUT list in Resolve so the new file appears in the dropdown
            if (settings.RefreshLutListAfterCapture)
            {
                try
                {
                    await _connector.RefreshLutList(settings.ResolveFusionscriptPath);
                }
                catch { }
            }

            // With filename Shot_01 this gives "Shot_01.cube + DRX", "Shot_01.cube (DRX export
            // failed)", or plain "Shot_01.cube" when DRX is off.
            var successMsg = drxPath != null
                ? filename + ".cube + DRX"
                : drxError != null
                    ? filename + ".cube (" + drxError + ")"
                    : filename + ".cube";

            // A response-file warning replaces the success text, including the DRX status, but
            // only when WarnOnSpatialCorruption is on; Success stays true either way. The file was
            // already read and deleted above, whether or not its text is shown.
            if (warningMessage != null && settings.WarnOnSpatialCorruption)
            {
                SetState(CaptureState.Warning, warningMessage);
                return new CaptureResult { Success = true, Message = warningMessage, State = CaptureState.Warning };
            }

            SetState(CaptureState.Success, successMsg);
            return new CaptureResult { Success = true, Message = successMsg, State = CaptureState.Success };
        }

        /// <summary>
        /// Only place that changes State, so State and the StateChanged notification always agree.
        /// </summary>
        private void SetState(CaptureState state, string message)
        {
            State = state;
            StateChanged?.Invoke(state, message);
        }

        public void ResetState()
        {
            // Clears only the state; LastCapturedFile and the pre-flight suppression flag are
            // kept.
            SetState(CaptureState.Idle, "");
        }
    }

    /// <summary>
    /// Marks failures whose message reaches the user unchanged; CaptureInternalAsync's catch
    /// prefixes every other exception type.
    /// </summary>
    public class CaptureException : Exception
    {
        public CaptureException(string message) : base(message) { }
    }
}
