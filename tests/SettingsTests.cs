/*
 * Tests check that the StreamOverlaySettings section keeps plugin data, the port and the update
 * flag across a save and a reopen of its file. They also check that VersionData survives a
 * Json.NET round trip. Each settings run works on its own temporary file, mapped as an exe
 * configuration and deleted afterwards.
 */
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace StreamOverlay.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Mapping an arbitrary file as the exe configuration lets the test write settings without
        /// touching the program's own configuration file.
        /// </summary>
        private static Configuration Open(string path)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }

        [Fact]
        public void SettingsSurviveSaveAndReopen()
        {
            // A GUID in the name keeps separate runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                // As App starts: the section is added to a new file and saved in full.
                Configuration configuration = Open(path);
                StreamOverlaySettings settings = new StreamOverlaySettings();
                // MachineToLocalUser permits the section at every configuration level, and
                // ForceSave writes it even when nothing in it changed, so the first Save puts the
                // whole section into the new file.
                settings.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                settings.SectionInformation.ForceSave = true;
                configuration.Sections.Add("StreamOverlaySettings", settings);
                configuration.Save(ConfigurationSaveMode.Full);

                // As the program runs and closes.
                StreamOverlaySettings.CurrentSettings = configuration.GetSection("StreamOverlaySettings") as StreamOverlaySettings;
                StreamOverlaySettings.PluginDataCollection conf = StreamOverlaySettings.CurrentSettings.GetPlugin("Example");
                conf.Enabled = true;
                conf["Size"] = new StreamOverlaySettings.PluginSetting() { Name = "Size", Value = "30" };
                StreamOverlaySettings.CurrentSettings.Port = 5000;
                // The section is fetched again from the same Configuration, filled by Store from
                // CurrentSettings and then given UpdateCheck false, and all of that must reach the
                // file.
                StreamOverlaySettings closing = configuration.GetSection("StreamOverlaySettings") as StreamOverlaySettings;
                closing.Store(StreamOverlaySettings.CurrentSettings);
                closing.UpdateCheck = false;
                // Modified mode writes only properties that changed, so the reopen below checks
                // that the changes above count as modifications.
                configuration.Save(ConfigurationSaveMode.Modified);

                StreamOverlaySettings reopened = Open(path).GetSection("StreamOverlaySettings") as StreamOverlaySettings;
                Assert.True(reopened.GetPlugin("Example").Enabled);
                Assert.Equal("30", reopened.GetPlugin("Example")["Size"].Value);
                Assert.Equal(5000, reopened.Port);
                Assert.False(reopened.UpdateCheck);
                // Address was never set, so the test expects its default value.
                Assert.Equal("0.0.0.0", reopened.Address);
            }
            finally
            {
                // This runs even when an assertion fails, and File.Delete does not throw when the
                // file is absent.
                File.Delete(path);
            }
        }

        [Fact]
        public void VersionDataRoundTripsAndNeedsFiles()
        {
            VersionData data = new VersionData()
            {
                Note = "Fixes",
                Files = new[] { new VersionData.FileVersionData() { Name = "StreamOverlay.exe", Version = "1.2.0.0", MD5 = "AB12" } },
            };
            StringWriter writer = new StringWriter();
            using (JsonTextWriter jwriter = new JsonTextWriter(writer))
            {
                new JsonSerializer().Serialize(jwriter, data);
            }

            VersionData read = new JsonSerializer().Deserialize<VersionData>(new JsonTextReader(new StringReader(writer.ToString())));
            Assert.Equal("Fixes", read.Note);
            Assert.Equal("StreamOverlay.exe", read.Files[0].Name);
            Assert.Equal("1.2.0.0", read.Files[0].Version);
            Assert.Equal("AB12", read.Files[0].MD5);

            // A document with a note but no files is expected to be refused with
            // JsonSerializationException instead of giving a VersionData without files.
            Assert.Throws<JsonSerializationException>(() => new JsonSerializer().Deserialize<VersionData>(new JsonTextReader(new StringReader("{\"note\":\"x\"}"))));
        }
    }
}
