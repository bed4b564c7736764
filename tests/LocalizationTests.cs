using Xunit;

namespace Wonderboom_FW_update.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void GetGivesTheShippedTextOrTheKey()
        {
            // Without a config the path is null: loading must pass quietly, so the no-assets
            // screen can show.
            Localization.Localization.Load(null);
            Localization.Localization.Load("Assets/Localization");
            Assert.Equal("The update failed.", Localization.Localization.Get(nameof(FirmwareUpdateStep.UpdateFailed)));
            Assert.Equal("NoSuchKey", Localization.Localization.Get("NoSuchKey"));
        }
    }
}
