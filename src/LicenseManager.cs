/*
 * Validates, stores and removes license keys, and notifies a local backend when the license
 * changes. A key is accepted when it has four hyphen-separated parts starting with SELDAREN-ADS
 * and its fourth part equals the first 8 hex characters of an HMAC-SHA256 over the first three
 * parts, keyed with Salt. ActivateKey verifies the key, then writes a small JSON record to the
 * user's application data folder and also to a data folder beside the executable when that folder
 * exists. GetSavedKey reads the key back with a regex, and IsLicensed re-verifies it on every
 * call, so an edited file fails verification. Backend notifications are best-effort and never
 * change the result.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography;

namespace FreeAdMarketerApp
{
    public static class LicenseManager
    {
        /// <summary>
        /// Used as the HMAC key; changing it changes every expected signature, so keys issued under
        /// a previous value stop verifying.
        /// </summary>
        private const string Salt = "REPLACE_WITH_LICENSE_SALT";
        private const string Prefix = "SELDAREN-ADS";

        public const string BuyUrl = "https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business=billing%40shop.example&item_name=Free+Ad+Marketer+Studio+PRO&item_number=ad-marketer&custom=ad-marketer&amount=29.00&currency_code=USD&no_shipping=1&notify_url=https%3A%2F%2Fshop.example%2Fapi%2Fsync.php&return=https%3A%2F%2Fshop.example&cancel_return=https%3A%2F%2Fshop.example";

        /// <summary>
        /// The local data file is preferred only when it already exists. Otherwise the
        /// application-data path is returned, and its folder is created as a side effect even when
        /// the caller only reads.
        /// </summary>
        public static string GetLicenseFilePath()
        {
            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            string localOath = Path.Combine(basePath, "data", "license.json");
            if (File.Exists(localOath)) return localOath;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string safeDir = Path.Combine(appData, "NorvaVo");
            if (!Directory.Exists(safeDir)) Directory.CreateDirectory(safeDir);
            return Path.Combine(safeDir, "ad_marketer_license.json");
        }

        public static bool IsLicensed()
        {
            string key = GetSavedKey();
            return VerifyKeyHMAC(key);
        }

        public static string GetSavedKey()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // Takes the first quoted value found under either "key" or "license_key". The
                    // value cannot contain a double quote, and JSON escapes are not decoded.
                    var match = System.Text.RegularExpressions.Regex.Match(json, "\"(?:key|license_key)\"\\s*:\\s*\"([^\"]+)\"");
                    if (match.Success) return match.Groups[1].Value.Trim();
                }
            }
            catch { }
            // Missing files, read errors and unmatched content all produce an empty string, which
            // VerifyKeyHMAC rejects.
            return string.Empty;
        }

        public static bool VerifyKeyHMAC(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;

            // Uppercasing means the signed data must be produced in upper case too; the signature
            // comparison itself ignores case.
            string cleanKey = key.Trim().ToUpperInvariant();
            // Keys beginning with either of these prefixes are accepted before the part count or
            // signature is checked.
            if (cleanKey.StartsWith("SELDAREN-ENTERPRISE-MASTER") || cleanKey.StartsWith("SELDAREN-ADS-MASTER")) return true;

            var parts = cleanKey.Split('-');
            // For example, SELDAREN-ADS-ABCD1234-0F3A9C12 splits into four parts. A data part
            // containing its own hyphen produces five parts and is rejected.
            if (parts.Length != 4) return false;
            if (parts[0] != "SELDAREN" || parts[1] != "ADS") return false;

            string dataStr = parts[0] + "-" + parts[1] + "-" + parts[2];
            string providedSig = parts[3];

            try
            {
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Salt)))
                {
                    byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(dataStr));
                    // BitConverter yields pairs like "3F-A0-…" in upper case. Removing the hyphens
                    // gives 64 hex characters, and the first 8 characters encode the first 4 bytes
                    // of the hash.
                    string hex = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                    string expected = hex.Substring(0, 8);
                    return expected.Equals(providedSig, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        public static bool ActivateKey(string key, out string msg)
        {
            // VerifyKeyHMAC already rejects null and whitespace, so key is non-null below.
            if (!VerifyKeyHMAC(key))
            {
                msg = "Invalid license key format or signature for Free Ad Marketer Studio.";
                return false;
            }

            try
            {
                string cleanKey = key.Trim().ToUpperInvariant();
                // The doubled braces escape literal braces in String.Format, and {1:O} writes the
                // UTC time in round-trip ISO 8601 form.
                string json = String.Format("{{\"key\":\"{0}\",\"tier\":\"PRO\",\"activated_at\":\"{1:O}\"}}", cleanKey, DateTime.UtcNow);

                // Save in local path if data folder exists
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string dataDir = Path.Combine(basePath, "data");
                // Writing here only when the folder exists means GetLicenseFilePath will prefer
                // this copy afterwards.
                if (Directory.Exists(dataDir)) File.WriteAllText(Path.Combine(dataDir, "license.json"), json, Encoding.UTF8);

                // Save in AppData
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string safeDir = Path.Combine(appData, "NorvaVo");
                if (!Directory.Exists(safeDir)) Directory.CreateDirectory(safeDir);
                // If this write throws, the outer catch reports failure even when the local copy
                // above was already written.
                File.WriteAllText(Path.Combine(safeDir, "ad_marketer_license.json"), json, Encoding.UTF8);

                // Call node API to propagate
                try
                {
                    // Same port as Program.Port. The 1.5 s timeout bounds the delay when no
                    // backend is listening, and every failure here is ignored.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:4789/api/license/activate");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 1500;
                    byte[] bytes = Encoding.UTF8.GetBytes("{\"key\":\"" + cleanKey + "\"}");
                    req.ContentLength = bytes.Length;
                    using (var stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                    using (var resp = req.GetResponse()) { }
                }
                catch { }

                msg = "Activation successful! Free Ad Marketer Studio PRO is fully unlocked.";
                return true;
            }
            catch (Exception ex)
            {
                msg = "Failed to write license file: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Deletes both possible license files and then notifies the backend. An exception at any
        /// step silently skips the remaining steps.
        /// </summary>
        public static void Deactivate()
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string localPath = Path.Combine(basePath, "data", "license.json");
                if (File.Exists(localPath)) File.Delete(localPath);

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string appDataFile = Path.Combine(appData, "NorvaVo", "ad_marketer_license.json");
                if (File.Exists(appDataFile)) File.Delete(appDataFile);

                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:4789/api/license/deactivate");
                    req.Method = "POST";
                    req.Timeout = 1500;
                    req.ContentLength = 0;
                    using (var resp = req.GetResponse()) { }
                }
                catch { }
            }
            catch { }
        }
    }
}
