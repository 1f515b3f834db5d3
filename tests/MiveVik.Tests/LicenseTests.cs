/*
 * Tests the local license store and LicenseService's refusals. LicenseDatabase is checked in a
 * fresh temporary folder. The service tests use the shared Instance, and the cached-license test
 * uses the real application data store, which it cleans and reloads in a finally block so that
 * later tests see no license. Every refusal test also confirms that the service stays unlicensed.
 */
using System.Text;
using MiveVik.Services;
using Xunit;

namespace MiveVik.Tests;

[Collection("Shared state")]
public class LicenseTests
{
    /// <summary>
    /// The hardware id and timestamps are fixed; only the product id, email and key vary between
    /// rows.
    /// </summary>
    private static LicenseRecord Record(string productId, string email, string key = "NLBK-1234-ABCD") => new()
    {
        Email = email, LicenseKey = key, HardwareId = "WIN-test", ProductId = productId,
        ActivationTimestamp = "2026-01-01", ValidTill = "2026-03-01", LastUpdate = "2026-01-01"
    };

    [Fact]
    public void Database_InsertReplacesTheActiveRowOfTheSamePrefix_AndDeleteRemovesIt()
    {
        using var db = new LicenseDatabase(Path.Combine(TestEnvironment.NewTempDir(), "db", "appdata"));
        // The two NLBK rows share one active slot, so the later insert replaces the earlier one;
        // the ABCD row keeps its own.
        db.InsertOrUpdateLicense(Record("ABCD-OTHER", "other@example.com"));
        db.InsertOrUpdateLicense(Record("NLBK-PRO", "first@example.com"));
        db.InsertOrUpdateLicense(Record("NLBK-LITE", "second@example.com"));

        var active = db.GetActiveLicense("NLBK");
        Assert.Equal("second@example.com", active?.Email);
        Assert.Equal("NLBK-LITE", active?.ProductId);
        // The builder sets no subscription status, and none comes back.
        Assert.Null(active?.SubscriptionStatus);

        db.DeleteLicense("NLBK");
        Assert.Null(db.GetActiveLicense("NLBK"));
        Assert.Equal("other@example.com", db.GetActiveLicense("ABCD")?.Email);
    }

    /// <summary>
    /// Both cases are refused by local checks: one has an empty email, and the other has a key
    /// whose prefix is not NLBK.
    /// </summary>
    [Theory]
    [InlineData("", "NLBK-1234", "Email and license key are required")]
    [InlineData("jane@example.com", "ABCD-1234", "Invalid license key format")]
    public async Task ActivateAsync_RefusesBadInputBeforeAnyRequest(string email, string key, string message)
    {
        var error = await Assert.ThrowsAsync<LicenseException>(() => LicenseService.Instance.ActivateAsync(email, key));

        Assert.Equal(message, error.Message);
        Assert.False(LicenseService.Instance.IsLicensed);
    }

    [Fact]
    public void ActivateWithCode_RefusesEmptyMalformedErrorAndUnsignedCodes()
    {
        var service = LicenseService.Instance;
        string Refusal(string code) => Assert.Throws<LicenseException>(() => service.ActivateWithCode(code)).Message;
        string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        // The payload is base64 of sixteen spaces followed by a success JSON, and the signature is
        // 64 zero bytes; the envelope is well formed, and the refusal message shows it is stopped
        // at signature verification.
        var payload = Base64(new string(' ', 16) + "{\"success\":true,\"email\":\"x@example.com\"}");
        var forged = Convert.ToBase64String(new byte[64]);

        // The refusals come in this order: whitespace only, text that is not base64, a decoded
        // error field whose text is passed on as the message, and a bad signature.
        Assert.Equal("Activation code is required", Refusal(" \r\n"));
        Assert.Equal("Invalid activation code format", Refusal("not base64!"));
        Assert.Equal("Key revoked", Refusal(Base64("{\"error\":\"Key revoked\"}")));
        Assert.Equal("License signature verification failed",
            Refusal(Base64($"{{\"pld\":\"{payload}\",\"sgn\":\"{forged}\"}}")));
        Assert.False(service.IsLicensed);
    }

    [Fact]
    public void LoadCachedLicense_RestoresTheCachedRow()
    {
        // The store the service reads its cache from; a row written here is what LoadCachedLicense
        // picks up.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obdenia LutBake", "appdata");
        var service = LicenseService.Instance;
        using var db = new LicenseDatabase(path);
        db.InsertOrUpdateLicense(Record("NLBK-PRO", "jane@example.com"));

        try
        {
            service.LoadCachedLicense();

            Assert.True(service.IsLicensed);
            Assert.Equal("Licensed", service.StatusMessage);
            // The email keeps its first character and domain, and the key keeps its first four and
            // last four characters.
            Assert.Equal("j***@example.com", service.MaskedEmail);
            Assert.Equal("NLBK...ABCD", service.MaskedKey);
        }
        finally
        {
            // Deleting the row and reloading returns the shared service to unlicensed, so the
            // other tests in the collection are unaffected.
            db.DeleteLicense("NLBK");
            service.LoadCachedLicense();
        }
        Assert.False(service.IsLicensed);
    }
}
