using System;
using Microsoft.Win32;
using Xunit;

namespace FirebaseMessagingHelper.Tests
{
    public class RegistryHelperTests : IDisposable
    {
        private readonly string KeyName = @"Software\FirebaseMessagingHelperTests\" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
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
    }
}
