/*
 * Exercises RegistryHelper under HKEY_CURRENT_USER in a per-instance subkey: setting, reading and
 * deleting a value, reading a string value as a long, storing a long beyond the Int32 range, and
 * clearing a string list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace FirebaseMessagingHelper.Tests
{
    public class RegistryHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID subkey.
        /// </summary>
        private readonly string KeyName = @"Software\FirebaseMessagingHelperTests\" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // Passing false avoids an exception when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
        }

        [Fact]
        public void ValueIsSetReadAndDeleted()
        {
            RegistryHelper.SetString(Registry.CurrentUser, KeyName, "DataPath", "/data");
            Assert.Equal("/data", RegistryHelper.GetString(Registry.CurrentUser, KeyName, "DataPath", "default"));

            RegistryHelper.DeleteKeyValue(Registry.CurrentUser, KeyName, "DataPath");
            Assert.Equal("default", RegistryHelper.GetString(Registry.CurrentUser, KeyName, "DataPath", "default"));
        }

        [Fact]
        public void GetLongParsesAValueStoredAsString()
        {
            RegistryHelper.SetString(Registry.CurrentUser, KeyName, "Release", "528040");
            Assert.Equal(528040L, RegistryHelper.GetLong(Registry.CurrentUser, KeyName, "Release", 0));
        }

        [Fact]
        public void SetLongKeepsAValueBeyondTheInt32Range()
        {
            // 5000000000 exceeds Int32.MaxValue of 2147483647, so it only comes back intact if the
            // full 64-bit value is stored.
            RegistryHelper.SetLong(Registry.CurrentUser, KeyName, "Size", 5000000000L);
            Assert.Equal(5000000000L, RegistryHelper.GetLong(Registry.CurrentUser, KeyName, "Size", 0));
        }

        [Fact]
        public void SetStringsWithAnEmptyListClearsTheValue()
        {
            RegistryHelper.SetStrings(Registry.CurrentUser, KeyName, "Names", new List<string> { "a", "b" });
            Assert.Equal(new List<string> { "a", "b" }, RegistryHelper.GetStrings(Registry.CurrentUser, KeyName, "Names"));

            // Writing an empty list removes the value, so GetStrings returns null rather than an
            // empty list.
            RegistryHelper.SetStrings(Registry.CurrentUser, KeyName, "Names", new List<string>());
            Assert.Null(RegistryHelper.GetStrings(Registry.CurrentUser, KeyName, "Names"));
        }
    }
}
