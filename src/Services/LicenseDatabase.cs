/*
 * Stores license activations in a SQLite table, LICENSE2, over one connection that stays open from
 * construction until Dispose. The constructor creates the folder, the table and a partial unique
 * index when they are missing. Reads, replacements and deletes all select active rows with
 * PRODUCT_ID LIKE prefix%. InsertOrUpdateLicense deletes the matching active rows before it
 * inserts, leaving one active row for that four-character prefix.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace MiveVik.Services
{
    /// <summary>
    /// The non-nullable properties default to empty strings because their columns are NOT NULL; the
    /// nullable ones are stored as SQL NULL when null.
    /// </summary>
    public class LicenseRecord
    {
        public string Email { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string ActivationTimestamp { get; set; } = "";
        public string ValidTill { get; set; } = "";
        public string LastUpdate { get; set; } = "";
        public string? SubscriptionStatus { get; set; }
        public string? SubscriptionNextBillDate { get; set; }
        public string? ExtraData { get; set; }
        public string? RawJson { get; set; }
    }

    public class LicenseDatabase : IDisposable
    {
        private readonly SqliteConnection _db;

        /// <summary>
        /// The path needs a directory part: for a bare file name GetDirectoryName returns an empty
        /// string, which CreateDirectory rejects.
        /// </summary>
        public LicenseDatabase(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _db = new SqliteConnection($"Data Source={path}");
            _db.Open();
            CreateTable();
        }

        private void CreateTable()
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS LICENSE2 (
    ID INTEGER PRIMARY KEY NOT NULL,
    STATE TEXT DEFAULT 'active',
    EMAIL TEXT NOT NULL,
    LICENSE_KEY TEXT NOT NULL,
    HARDWARE_ID TEXT NOT NULL,
    PRODUCT_ID TEXT NOT NULL,
    ACTIVATION_TIMESTAMP TEXT NOT NULL,
    VALID_TILL TEXT NOT NULL,
    LAST_UPDATE TEXT NOT NULL,
    SUBSCRIPTION_STATUS TEXT,
    SUBSCRIPTION_NEXT_BILL_DATE TEXT,
    EXTRA_DATA TEXT,
    JSON_RAW TEXT
);";
            cmd.ExecuteNonQuery();

            // Unique index on active rows
            using var idxCmd = _db.CreateCommand();
            // Partial index: PRODUCT_ID must be unique only among active rows, so rows in any
            // other STATE may repeat an id. An error while creating it is swallowed, and the table
            // is then used without it.
            idxCmd.CommandText = @"CREATE UNIQUE INDEX IF NOT EXISTS license_active_product_id_idx
    ON LICENSE2 (PRODUCT_ID) WHERE STATE='active';";
            try { idxCmd.ExecuteNonQuery(); } catch { }
        }

        public LicenseRecord? GetActiveLicense(string productPrefix)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = @"SELECT EMAIL, LICENSE_KEY, HARDWARE_ID, PRODUCT_ID,
       ACTIVATION_TIMESTAMP, VALID_TILL, LAST_UPDATE,
       SUBSCRIPTION_STATUS, SUBSCRIPTION_NEXT_BILL_DATE,
       EXTRA_DATA, JSON_RAW
FROM LICENSE2
WHERE PRODUCT_ID LIKE @pattern AND STATE='active'
LIMIT 1;";
            // Prefix match: "ABCD" matches "ABCD-PRO". In LIKE, % and _ in the prefix act as
            // wildcards, and ASCII letters match regardless of case. Without an ORDER BY, LIMIT 1
            // returns whichever matching row comes first.
            cmd.Parameters.AddWithValue("@pattern", productPrefix + "%");
            using var reader = cmd.ExecuteReader();
            // No match yields null; reading the first seven columns with GetString relies on their
            // NOT NULL constraint.
            if (!reader.Read()) return null;
            return new LicenseRecord
            {
                Email = reader.GetString(0),
                LicenseKey = reader.GetString(1),
                HardwareId = reader.GetString(2),
                ProductId = reader.GetString(3),
                ActivationTimestamp = reader.GetString(4),
                ValidTill = reader.GetString(5),
                LastUpdate = reader.GetString(6),
                SubscriptionStatus = reader.IsDBNull(7) ? null : reader.GetString(7),
                SubscriptionNextBillDate = reader.IsDBNull(8) ? null : reader.GetString(8),
                ExtraData = reader.IsDBNull(9) ? null : reader.GetString(9),
                RawJson = reader.IsDBNull(10) ? null : reader.GetString(10),
            };
        }

        public void InsertOrUpdateLicense(LicenseRecord record)
        {
            // Remove existing active licenses for this product prefix
            var prefix = record.ProductId.Length >= 4 ? record.ProductId[..4] : record.ProductId;
            // Only the first four characters are used, e.g. "ABCD-PRO" becomes "ABCD%", so this
            // removes active rows for every product sharing them; shorter ids are used whole.
            // Deleting first keeps the unique index from rejecting the reactivation of the same
            // id.
            using (var redeemCmd = _db.CreateCommand())
            {
                redeemCmd.CommandText = "DELETE FROM LICENSE2 WHERE PRODUCT_ID LIKE @pattern AND STATE='active';";
                redeemCmd.Parameters.AddWithValue("@pattern", prefix + "%");
                redeemCmd.ExecuteNonQuery();
            }

            using var cmd = _db.CreateCommand();
            cmd.CommandText = @"INSERT INTO LICENSE2
    (STATE, EMAIL, LICENSE_KEY, HARDWARE_ID, PRODUCT_ID,
     ACTIVATION_TIMESTAMP, VALID_TILL, LAST_UPDATE,
     SUBSCRIPTION_STATUS, SUBSCRIPTION_NEXT_BILL_DATE, EXTRA_DATA, JSON_RAW)
VALUES
    ('active', @email, @key, @hwid, @pid,
     @ts, @valid, @update,
     @sub, @bill, @extra, @json);";
            cmd.Parameters.AddWithValue("@email", record.Email);
            cmd.Parameters.AddWithValue("@key", record.LicenseKey);
            cmd.Parameters.AddWithValue("@hwid", record.HardwareId);
            cmd.Parameters.AddWithValue("@pid", record.ProductId);
            cmd.Parameters.AddWithValue("@ts", record.ActivationTimestamp);
            cmd.Parameters.AddWithValue("@valid", record.ValidTill);
            cmd.Parameters.AddWithValue("@update", record.LastUpdate);
            // Null optional fields are sent as DBNull.Value so they are stored as SQL NULL.
            cmd.Parameters.AddWithValue("@sub", (object?)record.SubscriptionStatus ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@bill", (object?)record.SubscriptionNextBillDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@extra", (object?)record.ExtraData ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@json", (object?)record.RawJson ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        public void DeleteLicense(string productPrefix)
        {
            using var cmd = _db.CreateCommand();
            // The prefix is used exactly as given, not cut to four characters as in
            // InsertOrUpdateLicense; non-active rows are left alone.
            cmd.CommandText = "DELETE FROM LICENSE2 WHERE PRODUCT_ID LIKE @pattern AND STATE='active';";
            cmd.Parameters.AddWithValue("@pattern", productPrefix + "%");
            cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            // Closes the connection every method uses, so the object can't be used afterward.
            _db.Dispose();
        }
    }
}
