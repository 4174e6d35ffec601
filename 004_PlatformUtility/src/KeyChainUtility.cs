/*
 * Stores and reads account data in the keychain as generic-password items looked up by label, and
 * manages the label the refresh token lives under. That label comes from RefreshTokenKey, which is
 * cached in memory and persisted to a text file so it survives restarts. SetValue replaces any
 * item with the same label, and the three readers all go through GetRecord and pull different
 * fields of one item. DeleteKey removes an item and, if one is still found afterwards, moves the
 * refresh token to a new timestamped label.
 */
using System;
using System.IO;
using MonoMac.Foundation;
using MonoMac.Security;
using Platform.Diagnostics;
using Environment = Platform.Environment;

namespace Platform.Utility
{
    public static class KeyChainUtility
    {
        /// This memeber exists to allow us to adapt to the situation in which the refresh token
        /// KeyChain value becomes un-readable from the KeyChain.
        public static string RefreshTokenFilePath = Path.Combine(Environment.AppDataPath, "keychainName.txt");
        /// <summary>
        /// Default label, used when no label file exists or reading it fails, and the base for
        /// generated labels.
        /// </summary>
        public static string RefreshTokenKeyPreferred = "com.amazon.account.refreshtoken";
        /// <summary>
        /// Cached label; null or whitespace means the next get reloads it from the file.
        /// </summary>
        private static string _refreshTokenKey;

        /// <summary>
        ///     This is not 'readonly' because we may set a new value for it if we detect that the refresh token KeyChain
        ///     value is un-readable.
        /// </summary>
        public static string RefreshTokenKey
        {
            get
            {
                // A cached non-blank label wins; a file holding only whitespace is therefore
                // re-read on every get.
                if (!string.IsNullOrWhiteSpace(_refreshTokenKey)) return _refreshTokenKey;
                try
                {
                    // An existing file is used as is, so a label generated in an earlier run is
                    // picked up again.
                    if (File.Exists(RefreshTokenFilePath))
                    {
                        _refreshTokenKey = File.ReadAllText(RefreshTokenFilePath);
                    }
                    else
                    {
                        // First run: use the default label and persist it, creating the app data
                        // directory if needed.
                        _refreshTokenKey = RefreshTokenKeyPreferred;
                        if (!Directory.Exists(Path.GetDirectoryName(RefreshTokenFilePath)))
                            Directory.CreateDirectory(Path.GetDirectoryName(RefreshTokenFilePath));
                        File.WriteAllText(RefreshTokenFilePath, _refreshTokenKey);
                    }
                    return _refreshTokenKey;
                }
                catch (Exception)
                {
                    // Any file error yields the default label without caching it, so the next get
                    // tries the file again.
                    return RefreshTokenKeyPreferred;
                }
            }
            private set
            {
                // The cache is updated before the write and write failures are swallowed, so the
                // new label holds for this process even if it was not persisted.
                _refreshTokenKey = value;
                try
                {
                    File.WriteAllText(RefreshTokenFilePath, value);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void ForceGenerateNewKeyChainValue()
        {
            // Appending the UTC tick count makes the label differ from the default, e.g. the
            // default followed by the current ticks.
            RefreshTokenKey = RefreshTokenKeyPreferred + DateTime.UtcNow.Ticks;
        }

        // Query action to search all available services
        public static SecRecord GetRecord(SecKind secKind, string key)
        {
            Require.IsNotNull(secKind, "secKind");
            Require.IsNotNull(key, "key");
            SecStatusCode resultCode;
            // Matches on Label only and discards the status code; callers treat a null record as
            // no match.
            return SecKeyChain.QueryAsRecord(new SecRecord(secKind) { Label = key }, out resultCode);
        }

        public static object GetValue(SecKind secKind, string key)
        {
            object result = null;
            Require.IsNotNull(secKind, "secKind");
            Require.IsNotNull(key, "key");
            using (var record = GetRecord(secKind, key))
            {
                if (record != null) result = record.ValueData;
                return result;
            }
        }

        public static object GetAuthRegionValue(SecKind secKind, string key)
        {
            object result = null;
            Require.IsNotNull(secKind, "secKind");
            Require.IsNotNull(key, "key");
            using (var record = GetRecord(secKind, key))
            {
                // SetValue stores the auth region in the Comment field, so that is what is read
                // back here.
                if (record != null) result = record.Comment;
                return result;
            }
        }

        public static string GetEmailValue(SecKind secKind, string key)
        {
            object result = null;
            Require.IsNotNull(secKind, "secKind");
            Require.IsNotNull(key, "key");
            using (var record = GetRecord(secKind, key))
            {
                // The email lives in the Account field; the as cast yields null when there is no
                // record.
                if (record != null) result = record.Account;
                return result as string;
            }
        }

        /// <summary>
        ///     Sets a key, value.
        /// </summary>
        /// <param name="key">The key is actually the account's customerId here</param>
        /// <param name="value">The access token</param>
        /// <param name="email">Email address associated with the account</param>
        /// <param name="authRegion">The set region the account was signed into</param>
        public static void SetValue(string key, string value, string email, string authRegion, string domain, string deviceSerial)
        {
            Require.IsNotNull(key, "key");
            Require.IsNotNull(value, "value");
            Require.IsNotNull(email, "email");
            Require.IsNotNull(authRegion, "authRegion");
            Require.IsNotNull(domain, "domain");

            // Label holds the key, Account the email, Comment the region, and Service joins domain
            // and serial with a bar, e.g. "d" and "42" give "d|42"; deviceSerial is not checked,
            // and a null one concatenates as empty, giving "d|".
            var record = new SecRecord(SecKind.GenericPassword)
            {
                Account = email,
                Label = key,
                Comment = authRegion,
                Service = domain + "|" + deviceSerial
            };

            // Check if is an existing record
            using (var existing = GetRecord(SecKind.GenericPassword, key))
            {
                try
                {
                    if (existing != null)
                    {
                        // The old item is removed by label before adding, so the add does not
                        // collide with it and the new values fully replace the old.
                        SecKeyChain.Remove(new SecRecord(SecKind.GenericPassword) { Label = key });
                        record.ValueData = NSData.FromString(value);
                        SecKeyChain.Add(record);
                    }
                    else
                    {
                        record.ValueData = NSData.FromString(value);
                        SecKeyChain.Add(record);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public static void DeleteKey(string key)
        {
            Require.IsNotNull(key, "key");

            var queryRecord = new SecRecord(SecKind.GenericPassword) { Label = key };
            try
            {
                using (var existing = GetRecord(SecKind.GenericPassword, key))
                {
                    try
                    {
                        if (existing != null)
                        {
                            SecKeyChain.Remove(queryRecord);
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                if (queryRecord != null) queryRecord.Dispose();
            }
            using (var existing = new SecRecord(SecKind.GenericPassword) {Label = key})
            {
                // After removal the label is looked up again; if an item still answers to it, the
                // refresh token moves to a freshly generated label, and any error in that step is
                // ignored.
                using (var record = GetRecord(SecKind.GenericPassword, key))
                {
                    try
                    {
                        if (record != null) ForceGenerateNewKeyChainValue();
                    }
                    catch (Exception)
                    {
                        // Intentionally consume exception
                    }
                }
            }
        }
    }
}
