/*
 * Checks the config.json shipped beside the test executable: each test loads a fresh Config, then
 * asserts the lookups by address prefix and by listed version, the single-device default, and that
 * every device's firmware is embedded as a resource.
 */
using Xunit;

namespace Wonderboom_FW_update.Tests
{
    public class ConfigTests
    {
        private static Config LoadShipped()
        {
            var config = new Config();
            config.Load();
            return config;
        }

        [Fact]
        public void GetConfigMatchesTheAddressPrefix()
        {
            var config = LoadShipped();
            // 0x0A1B2C123456 formats as 0A1B2C123456, which must begin with one of the speaker's
            // address prefixes.
            Assert.Equal("speaker", config.GetConfig(0x0A1B2C123456).DeviceInfo.ProjectName);
            Assert.Null(config.GetConfig(0x001122334455));
        }

        [Fact]
        public void FindConfigByVersionLooksUpListedVersions()
        {
            var config = LoadShipped();
            Assert.Equal("speaker", config.FindConfigByVersion("1.1.0").DeviceInfo.ProjectName);
            Assert.Null(config.FindConfigByVersion("9.9.9"));
        }

        [Fact]
        public void DefaultConfigIsTheSupportedSpeaker()
        {
            Assert.Equal("speaker", LoadShipped().DefaultConfig.DeviceInfo.ProjectName);
        }

        [Fact]
        public void EveryDevicesFirmwareIsEmbedded()
        {
            var config = LoadShipped();
            var assembly = typeof(Config).Assembly;
            // Without config.json, Devices stays empty and the loop would pass without checking
            // anything.
            Assert.NotEmpty(config.Devices);
            foreach (var device in config.Devices)
            {
                var item = new DeviceItem() { DeviceInfo = device.DeviceInfo, DataPath = device.Path };
                Assert.NotNull(assembly.GetManifestResourceStream(item.FirmwareSource));
            }
        }
    }
}
