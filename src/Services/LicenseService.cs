/*
 * Holds a single, process-wide license state for the app. At startup it reads a cached record from
 * a local LicenseDatabase, and it changes that state through online activation, offline activation
 * codes or deactivation. Both activation paths pass the JSON they receive through
 * ParseAndVerifyResponse, which checks an Ed25519 signature before reading any field. They then
 * write a LicenseRecord to the database and update the bindable properties, whose setters each
 * raise PropertyChanged. The constructor only opens the database, so LoadCachedLicense must be
 * called before a stored license shows up.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using NSec.Cryptography;

namespace MiveVik.Services;

public class LicenseService : INotifyPropertyChanged
{
    /// <summary>
    /// Every key passed to ActivateAsync must start with this prefix, and it is also the product
    /// key the database uses to store, look up and delete the license.
    /// </summary>
    private const string ProductPrefix = "NLBK";
    private const string ApiBaseUrl = "https://licensing.example/api/license.php";
    // Ed25519 public key for signature verification (must match server)
    private const string EdPubKeyBase64 = "dQc7Z8gTw2aTAu5Do9yL0dDpMLSnfxK4oH0PB1a2N5I=";

    /// <summary>
    /// Lazy builds the one instance on the first read of Instance, and by default it builds only
    /// one even when several threads read Instance at once.
    /// </summary>
    private static readonly Lazy<LicenseService> _instance = new(() => new LicenseService());

    public static LicenseService Instance => _instance.Value;

    private readonly HttpClient _http = new();
    /// <summary>
    /// Stays null when opening the database fails; every use goes through ?., so the service then
    /// works without persistence.
    /// </summary>
    private LicenseDatabase? _db;

    private bool _isLicensed;
    private string _licenseEmail = "";
    private string _licenseKey = "";
    private string _productId = "";
    private string _statusMessage = "No license";
    private bool _isActivating;

    public event PropertyChangedEventHandler? PropertyChanged;

    private LicenseService()
    {
        // Any exception from opening the database is swallowed here, which leaves _db null.
        try { _db = new LicenseDatabase(GetDbPath()); }
        catch (Exception) { }
    }

    public bool IsLicensed
    {
        get => _isLicensed;
        private set { _isLicensed = value; OnPropertyChanged(nameof(IsLicensed)); }
    }

    public string LicenseEmail
    {
        get => _licenseEmail;
        private set { _licenseEmail = value; OnPropertyChanged(nameof(LicenseEmail)); }
    }

    public string LicenseKey
    {
        get => _licenseKey;
        private set { _licenseKey = value; OnPropertyChanged(nameof(LicenseKey)); }
    }

    public string ProductId
    {
        get => _productId;
        private set { _productId = value; OnPropertyChanged(nameof(ProductId)); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
    }

    public bool IsActivating
    {
        get => _isActivating;
        private set { _isActivating = value; OnPropertyChanged(nameof(IsActivating)); }
    }

    public string MaskedEmail
    {
        get
        {
            if (string.IsNullOrEmpty(_licenseEmail)) return "";
            var atIdx = _licenseEmail.IndexOf('@');
            if (atIdx <= 1) return _licenseEmail;
            return _licenseEmail[0] + new string('*', atIdx - 1) + _licenseEmail[atIdx..];
        }
    }

    public string MaskedKey
    {
        get
        {
            // Keys of 8 characters or fewer come back whole; "NLBK-1234-ABCD" (14 characters)
            // becomes "NLBK...ABCD".
            if (string.IsNullOrEmpty(_licenseKey) || _licenseKey.Length <= 8) return _licenseKey;
            return _licenseKey[..4] + "..." + _licenseKey[^4..];
        }
    }

    public void LoadCachedLicense()
    {
        // Whatever GetActiveLicense returns for ProductPrefix becomes the state; a null result, or
        // a null _db, resets every field to the unlicensed defaults.
        var license = _db?.GetActiveLicense(ProductPrefix);
        if (license != null)
        {
            IsLicensed = true;
            LicenseEmail = license.Email;
            LicenseKey = license.LicenseKey;
            ProductId = license.ProductId;
            StatusMessage = "Licensed";
        }
        else
        {
            IsLicensed = false;
            LicenseEmail = "";
            LicenseKey = "";
            ProductId = "";
            StatusMessage = "No license";
        }
    }

    public async Task ActivateAsync(string email, string key)
    {
        // These checks run before IsActivating is set, so they never toggle the busy flag; the
        // prefix check ignores case, so "nlbk..." passes.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(key))
            throw new LicenseException("Email and license key are required");

        if (!key.StartsWith(ProductPrefix, StringComparison.OrdinalIgnoreCase))
            throw new LicenseException("Invalid license key format");

        // The flag stays true for the whole network round trip and is cleared in finally, whether
        // the call succeeds or throws.
        IsActivating = true;
        try
        {
            var hwId = GetHardwareId();
            if (string.IsNullOrEmpty(hwId))
                throw new LicenseException("Could not retrieve Hardware ID");

            var url = BuildUrl(new Dictionary<string, string>
            {
                ["action"] = "check",
                ["email"] = email,
                ["license_key"] = key,
                ["platform"] = hwId
            });

            // A non-success HTTP status makes GetStringAsync throw HttpRequestException, which
            // reaches the caller unwrapped rather than as a LicenseException.
            var response = await _http.GetStringAsync(url);
            var result = ParseAndVerifyResponse(response);

            if (!result.Success)
                throw new LicenseException(result.ErrorStr ?? "Activation failed");

            // Dates are stored as UTC "yyyy-MM-dd" strings; when the payload has no valid_till,
            // the record gets a date 60 days from today.
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var record = new LicenseRecord
            {
                Email = result.Email ?? email,
                LicenseKey = result.LicenseKey ?? key,
                HardwareId = hwId,
                ProductId = result.ProductId ?? ProductPrefix,
                ValidTill = result.ValidTill ?? DateTime.UtcNow.AddDays(60).ToString("yyyy-MM-dd"),
                ActivationTimestamp = now,
                LastUpdate = now,
                SubscriptionStatus = result.SubStatus,
                SubscriptionNextBillDate = result.NextBillDate,
                ExtraData = result.ExtraData,
                RawJson = response
            };

            // The record is written before any property changes, so a database exception leaves
            // the in-memory state as it was.
            _db?.InsertOrUpdateLicense(record);

            IsLicensed = true;
            LicenseEmail = record.Email;
            LicenseKey = record.LicenseKey;
            ProductId = record.ProductId;
            StatusMessage = "Licensed";
        }
        finally
        {
            IsActivating = false;
        }
    }

    public async Task DeactivateAsync()
    {
        // The server is contacted only while licensed, and any failure there is ignored so that
        // the local removal below still runs.
        if (IsLicensed)
        {
            try
            {
                var hwId = GetHardwareId();
                var url = BuildUrl(new Dictionary<string, string>
                {
                    ["action"] = "deactivate",
                    ["email"] = LicenseEmail,
                    ["license_key"] = LicenseKey,
                    ["platform"] = hwId
                });
                await _http.GetStringAsync(url);
            }
            catch
            {
                // Best-effort: remote deactivation may fail (e.g. no internet);
                // local deletion proceeds regardless.
            }
        }

        // A failed delete is only logged to debug output; the in-memory state is cleared
        // regardless.
        try { _db?.DeleteLicense(ProductPrefix); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine("DB delete failed: " + ex); }
        IsLicensed = false;
        LicenseEmail = "";
        LicenseKey = "";
        ProductId = "";
        StatusMessage = "No license";
    }

    public void ActivateWithCode(string activationCode)
    {
        // Line breaks are stripped from the whole string, not just the ends, so a code pasted over
        // several lines still decodes as one Base64 string.
        var code = activationCode.Replace("\n", "").Replace("\r", "").Trim();
        if (string.IsNullOrEmpty(code))
            throw new LicenseException("Activation code is required");

        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(code);
        }
        catch
        {
            throw new LicenseException("Invalid activation code format");
        }

        // The decoded text goes through the same signature check as a server reply, so a code is
        // accepted only if it carries a valid pld/sgn pair.
        var response = System.Text.Encoding.UTF8.GetString(decoded);
        var result = ParseAndVerifyResponse(response);

        if (!result.Success)
            throw new LicenseException(result.ErrorStr ?? "Activation failed");

        // The record stores this machine's id, and email and key fall back to empty strings
        // because this path has no user input to use.
        var hwId = GetHardwareId();
        var now = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var record = new LicenseRecord
        {
            Email = result.Email ?? "",
            LicenseKey = result.LicenseKey ?? "",
            HardwareId = hwId,
            ProductId = result.ProductId ?? ProductPrefix,
            ValidTill = result.ValidTill ?? DateTime.UtcNow.AddDays(60).ToString("yyyy-MM-dd"),
            ActivationTimestamp = now,
            LastUpdate = now,
            SubscriptionStatus = result.SubStatus,
            SubscriptionNextBillDate = result.NextBillDate,
            ExtraData = result.ExtraData,
            RawJson = response
        };

        _db?.InsertOrUpdateLicense(record);

        IsLicensed = true;
        LicenseEmail = record.Email;
        LicenseKey = record.LicenseKey;
        ProductId = record.ProductId;
        StatusMessage = "Licensed";
    }

    public string ActivationUrl
    {
        get
        {
            // The link is rebuilt on every read from the current hardware id, escaped for use in a
            // query string.
            var hwId = GetHardwareId();
            return $"https://licensing.example/activate/?hardware_p={Uri.EscapeDataString(hwId)}";
        }
    }

    /// <summary>
    /// Holds the fields read from a verified payload; each string field is null when the property
    /// is missing or is not a JSON string.
    /// </summary>
    private record ServerResult
    {
        public bool Success { get; init; }
        public string? Email { get; init; }
        public string? LicenseKey { get; init; }
        public string? ProductId { get; init; }
        public string? ValidTill { get; init; }
        public string? NextBillDate { get; init; }
        public string? SubStatus { get; init; }
        public string? ExtraData { get; init; }
        public bool Expired { get; init; }
        public string? ErrorStr { get; init; }
    }

    /// <summary>
    /// Returns null both for a missing property and for a non-string value such as a number or JSON
    /// null, which lets callers supply defaults with ??.
    /// </summary>
    private static string? GetStringOrNull(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    /// <summary>
    /// The outer JSON must hold "pld" and "sgn" strings; otherwise its "error" string, if any,
    /// becomes the exception message. Both are Base64-decoded, the signature is checked over the
    /// whole decoded payload, and only the bytes after the first 16 are parsed as the payload JSON.
    /// </summary>
    private ServerResult ParseAndVerifyResponse(string response)
    {
        JsonElement root;
        try
        {
            root = JsonSerializer.Deserialize<JsonElement>(response);
        }
        catch
        {
            throw new LicenseException("Invalid JSON response");
        }

        if (!root.TryGetProperty("pld", out var pldEl) ||
            !root.TryGetProperty("sgn", out var sgnEl))
        {
            if (root.TryGetProperty("error", out var errEl))
                throw new LicenseException(errEl.GetString() ?? "Unknown error");
            throw new LicenseException("Missing payload or signature");
        }

        // GetString returns null only for a JSON null; a value of another non-string kind makes it
        // throw InvalidOperationException.
        var pld = pldEl.GetString() ?? throw new LicenseException("Empty payload");
        var sgn = sgnEl.GetString() ?? throw new LicenseException("Empty signature");

        var pubKeyBytes = Convert.FromBase64String(EdPubKeyBase64);
        // Malformed Base64 in pld or sgn makes Convert throw FormatException here, not a
        // LicenseException.
        var pldBytes = Convert.FromBase64String(pld);
        var sgnBytes = Convert.FromBase64String(sgn);
        var ed25519 = SignatureAlgorithm.Ed25519;
        var pk = PublicKey.Import(ed25519, pubKeyBytes, KeyBlobFormat.RawPublicKey);
        // The check covers all decoded bytes, including the 16 leading ones, so nothing is parsed
        // until the whole payload passes.
        if (!ed25519.Verify(pk, pldBytes, sgnBytes))
            throw new LicenseException("License signature verification failed");

        // Exactly 16 bytes is rejected, because at least one byte of JSON must follow the skipped
        // prefix.
        if (pldBytes.Length <= 16)
            throw new LicenseException("Payload too short");

        var jsonBytes = pldBytes[16..];
        JsonElement payload;
        try
        {
            payload = JsonSerializer.Deserialize<JsonElement>(jsonBytes);
        }
        catch
        {
            throw new LicenseException("Invalid payload JSON");
        }

        // Success is false when the property is absent; a "success" value that is not a JSON
        // boolean makes GetBoolean throw InvalidOperationException.
        var success = payload.TryGetProperty("success", out var successEl) && successEl.GetBoolean();

        return new ServerResult
        {
            Success = success,
            Email = GetStringOrNull(payload, "email"),
            LicenseKey = GetStringOrNull(payload, "license_key"),
            ProductId = GetStringOrNull(payload, "product_id"),
            ValidTill = GetStringOrNull(payload, "valid_till"),
            NextBillDate = GetStringOrNull(payload, "next_bill_date"),
            SubStatus = GetStringOrNull(payload, "sub_status"),
            ExtraData = GetStringOrNull(payload, "extra_data"),
            Expired = payload.TryGetProperty("expired", out var expiredEl) && expiredEl.GetBoolean(),
            ErrorStr = GetStringOrNull(payload, "error")
        };
    }

    /// <summary>
    /// Uses the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography; if it is missing or
    /// the registry read fails, it uses the machine name, with "WIN-" in front in both cases.
    /// </summary>
    private static string GetHardwareId()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var machineGuid = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrEmpty(machineGuid))
                return "WIN-" + machineGuid;
        }
        catch
        {
            // Registry access failed; fall back to MachineName
        }
        return "WIN-" + Environment.MachineName;
    }

    private static string BuildUrl(Dictionary<string, string> parameters)
    {
        var query = string.Join("&", parameters.Select(p =>
            $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
        return $"{ApiBaseUrl}?{query}";
    }

    private static string GetDbPath()
    {
        // The database lives under the user's roaming ApplicationData folder, at the name
        // "appdata" inside an app-specific folder.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Obdenia LutBake");
        return Path.Combine(dir, "appdata");
    }

    /// <summary>
    /// Checks only the prefix, with a culture-sensitive, case-sensitive StartsWith, and a length of
    /// at least 8: "NLBK1234" passes, "nlbk1234" and "NLBK123" do not.
    /// </summary>
    public static bool IsValidKey(string key) => key.StartsWith(ProductPrefix) && key.Length >= 8;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>
/// Carries the user-facing message for every input, format, signature and server failure raised by
/// LicenseService.
/// </summary>
public class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
}
