/*
 * Tests bvcProperty, which turns a firmware path into a model and version and loads per-model
 * settings with ReadSettingFile. The settings tests need the FTP server that the StandIns
 * collection fixture runs, and check both a model that has a setting file and one that has none.
 */
using Calvelin.Scaner.SS;
using Xunit;

namespace BC_VUP_Cloud.Tests
{
    /// <summary>
    /// Joining the StandIns collection makes xUnit start the FTP server once before these tests and
    /// run them one after another with UpdateTests, which shares the same fixture.
    /// </summary>
    [Collection("StandIns")]
    public class PropertyTests
    {
        [Fact]
        public void SettingFileIsReadFromTheServer()
        {
            bvcProperty property = new bvcProperty();
            property.PathName = "SCX200_V1_02_03.scn";
            property.ReadSettingFile();

            Assert.True(property.bExistedSetting);
            Assert.Equal(3000, property.TimeoutReboot);
            Assert.Equal(64, property.FooterSize);
            Assert.Equal("Finished updating the SCX200 firmware.\nPlease turn off the scanner and remove the cable.", property.szComplete);
        }

        [Fact]
        public void DefaultsStayWhenTheServerHasNoSettingFile()
        {
            bvcProperty property = new bvcProperty();
            property.PathName = "NOSUCH_V1_00_00.scn";
            property.ReadSettingFile();

            // With no setting file for the model, bExistedSetting is false and TimeoutReboot and
            // FooterSize keep their built-in values.
            Assert.False(property.bExistedSetting);
            Assert.Equal(10000, property.TimeoutReboot);
            Assert.Equal(65536, property.FooterSize);
        }

        [Theory]
        [InlineData("/tmp/SCX200_V1_02_03.scn", "Version 1.02.03")]
        // A last version part of one digit doesn't parse, and leaves that part 0
        [InlineData("/tmp/SCX200_V1_02_3.scn", "Version 1.02.00")]
        [InlineData("/tmp/SCX200_V1_2.scn", "Version 1.00")]
        public void FirmwareNameGivesModelAndVersion(string firmware, string version)
        {
            bvcProperty property = new bvcProperty();
            // A directory before the name and the extension do not reach ModelName, which is
            // "SCX200" in every case.
            property.PathName = firmware;

            Assert.Equal("SCX200", property.ModelName);
            Assert.Equal(version, property.VersionName);
        }
    }
}
