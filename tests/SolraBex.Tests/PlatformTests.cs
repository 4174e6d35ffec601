namespace SolraBex.Tests
{
    using System.IO;
    using MonoMac.Security;
    using Platform.Utility;
    using Xunit;

    /// <summary>
    /// The refresh token in the keychain, as LoginModel keeps it. Each lookup reads the keychain file afresh.
    /// </summary>
    public class PlatformTests
    {
        [Fact]
        public void KeyChainUtility_StoresFindsAndDeletesTheRefreshToken()
        {
            var key = KeyChainUtility.RefreshTokenKey;
            KeyChainUtility.SetValue(key, "refresh-1", "user@example.com", "US", "www.example.com", "serial-1");

            using (var record = KeyChainUtility.GetRecord(SecKind.GenericPassword, key))
            {
                Assert.Equal("refresh-1", record.ValueData.ToString());
                Assert.Equal("user@example.com", record.Account);
                Assert.Equal("US", record.Comment);
                Assert.Equal("www.example.com|serial-1", record.Service);
            }
            // The key in use is saved, so the next start looks under the same one.
            Assert.Equal(key, File.ReadAllText(KeyChainUtility.RefreshTokenFilePath));

            KeyChainUtility.DeleteKey(key);
            Assert.Null(KeyChainUtility.GetRecord(SecKind.GenericPassword, key));
        }

        [Fact]
        public void KeyChainUtility_SetValueReplacesAStoredToken()
        {
            var key = KeyChainUtility.RefreshTokenKey;
            KeyChainUtility.SetValue(key, "old", "user@example.com", "US", "www.example.com", "serial-1");
            KeyChainUtility.SetValue(key, "new", "user@example.com", "US", "www.example.com", "serial-1");

            using (var record = KeyChainUtility.GetRecord(SecKind.GenericPassword, key))
                Assert.Equal("new", record.ValueData.ToString());

            // Another account signed in from another region replaces it too.
            KeyChainUtility.SetValue(key, "other", "other@example.com", "JP", "www.example.com", "serial-1");
            using (var record = KeyChainUtility.GetRecord(SecKind.GenericPassword, key))
            {
                Assert.Equal("other", record.ValueData.ToString());
                Assert.Equal("other@example.com", record.Account);
                Assert.Equal("JP", record.Comment);
            }
            KeyChainUtility.DeleteKey(key);
            Assert.Null(KeyChainUtility.GetRecord(SecKind.GenericPassword, key));
        }
    }
}
