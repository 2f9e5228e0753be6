using System;
using Crypto;
using Pelrarel.Config;
using Xunit;

namespace Pelrarel.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SyncIntervalMapsToItsTimeSpan()
        {
            Assert.Equal(TimeSpan.FromHours(2), GlobalPreferences.GetSyncInterval(SyncInterval.TwoHours));
            Assert.Equal(TimeSpan.FromDays(1), GlobalPreferences.GetSyncInterval(SyncInterval.OneDay));
            // A value outside the enum throws instead of falling back to a default.
            Assert.Throws<Exception>(() => GlobalPreferences.GetSyncInterval((SyncInterval)99));
        }

        [Fact]
        public void LocalConfigIsSavedThenLoaded()
        {
            new ConfigurationManager().SaveConfig(new ConfigItem { Token = "saved-token", LastSyncTicks = 638000000000000000 });

            ConfigItem loaded = new ConfigurationManager().LoadConfig();

            Assert.Equal("saved-token", loaded.Token);
            Assert.Equal(638000000000000000, loaded.LastSyncTicks);
        }

        [Fact]
        public void PasswordCipherDecryptsTheApiPasswords()
        {
            // Encrypted apart from the service: Base64 of IV + AES-256-CBC, as stubs/data/standin.json holds it;
            // the key is a setting, not part of the program
            Environment.SetEnvironmentVariable("PELRAREL_PASSWORD_KEY", null);
            // With the key unset, decryption throws.
            Assert.ThrowsAny<Exception>(() => new PasswordCipher().Decrypt("IMK2eLz9NCArIgQ0daTvVRpeO2a8j2ZQ2COcUgJ08Je="));
            Environment.SetEnvironmentVariable("PELRAREL_PASSWORD_KEY", TestData.PasswordKey);
            // The same ciphertext decrypts once the key is set, so the key is read on each call.
            Assert.Equal("mailpass", new PasswordCipher().Decrypt("IMK2eLz9NCArIgQ0daTvVRpeO2a8j2ZQ2COcUgJ08Je="));
            // Null passes through without touching the key.
            Assert.Null(new PasswordCipher().Decrypt(null));
        }
    }
}
