/*
 * Checks Bridge's FancyZones calls against a private copy of the PowerToys tree under stubs, found
 * by climbing up from the test binaries. The constructor copies the tree to a fresh temporary
 * folder and points two environment variables at its Settings and Install folders; Dispose deletes
 * the folder. The enabled flag is checked both through Bridge's Data and in settings.json itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZalmeniaMonitorLib.Tests
{
    /// <summary>
    /// Each test works on its own copy of stubs/PowerToys, the PowerToys stand-in, and points the
    /// service at it through the environment, so the tracked files are never changed.
    /// </summary>
    public class FancyZonesTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and xUnit makes one instance per test, so no two tests share a
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "fancyzones-" + Guid.NewGuid().ToString("N"));
        private string Settings => Path.Combine(root, "Settings");
        private string Install => Path.Combine(root, "Install");

        public FancyZonesTests()
        {
            var stubs = AppContext.BaseDirectory;
            // Climbs one parent at a time. GetDirectoryName gives null at the root, which ends the
            // search with an exception.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs) ?? throw new DirectoryNotFoundException("No stubs folder above the tests");
            Copy(Path.Combine(stubs, "stubs", "PowerToys"), root);
            // These variables are process-wide and are set afresh before each test.
            Environment.SetEnvironmentVariable("ZALMENIA_POWERTOYS_SETTINGS", Settings);
            Environment.SetEnvironmentVariable("ZALMENIA_POWERTOYS_INSTALL", Install);
        }

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Copies the files, then each subfolder recursively. File.Copy throws if a target file
        /// already exists, which a new root rules out.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(from))
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        private static IDictionary<string, object> Data(Zalmenia.Com.Lib.JsonResult result)
        {
            Assert.Equal(0, result.Code);
            return (IDictionary<string, object>)result.Data;
        }

        /// <summary>
        /// Reads one named value from the nested "settings" map in the result's Data.
        /// </summary>
        private static object Setting(Zalmenia.Com.Lib.JsonResult result, string name) =>
            ((IDictionary<string, object>)Data(result)["settings"])[name];

        /// <summary>
        /// Reads enabled.FancyZones from settings.json on disk, not through Bridge, to show the
        /// change was written.
        /// </summary>
        private bool EnabledInFile() =>
            (bool)JObject.Parse(File.ReadAllText(Path.Combine(Settings, "settings.json")))["enabled"]["FancyZones"];

        [Fact]
        public void EnableAndDisableAreReadBack()
        {
            Assert.Equal(false, Data(Bridge.Lib.Bridge.EnableFancyZones("false"))["enabled"]);
            Assert.Equal(false, Data(Bridge.Lib.Bridge.GetFancyZonesData())["enabled"]);
            Assert.False(EnabledInFile());

            Assert.Equal(true, Data(Bridge.Lib.Bridge.EnableFancyZones("true"))["enabled"]);
            Assert.Equal(true, Data(Bridge.Lib.Bridge.GetFancyZonesData())["enabled"]);
            Assert.True(EnabledInFile());
        }

        [Theory]
        [InlineData("True")]
        [InlineData("1")]
        public void AnythingButTrueDisables(string value)
        {
            // Only exact lower-case "true" enables; "True" and "1" both disable.
            Assert.Equal(false, Data(Bridge.Lib.Bridge.EnableFancyZones(value))["enabled"]);
            Assert.False(EnabledInFile());
        }

        [Fact]
        public void SettingIsSetAndReadBackUnknownOrWrongTypeRefused()
        {
            // Integer settings come back as long (75L) and booleans as bool.
            Assert.Equal(75L, Setting(Bridge.Lib.Bridge.SetFancyZonesSetting("fancyzones_highlight_opacity", "75"), "fancyzones_highlight_opacity"));
            Assert.Equal(false, Setting(Bridge.Lib.Bridge.SetFancyZonesSetting("fancyzones_shiftDrag", "false"), "fancyzones_shiftDrag"));
            Assert.Equal(75L, Setting(Bridge.Lib.Bridge.GetFancyZonesData(), "fancyzones_highlight_opacity"));

            // Unknown names, and text that does not parse as the setting's type, are refused with
            // a nonzero Code; opacity stays at 75.
            Assert.NotEqual(0, Bridge.Lib.Bridge.SetFancyZonesSetting("fancyzones_no_such_setting", "1").Code);
            Assert.NotEqual(0, Bridge.Lib.Bridge.SetFancyZonesSetting("fancyzones_highlight_opacity", "high").Code);
            Assert.Equal(75L, Setting(Bridge.Lib.Bridge.GetFancyZonesData(), "fancyzones_highlight_opacity"));
        }

        [Fact]
        public void EditorStartIsRecordedByTheStandIn()
        {
            // Tag reports the start. The editor then writes editor-started.txt into Install, which
            // is checked every 100 ms for up to 100 tries, about 10 seconds.
            Assert.Equal(true, Bridge.Lib.Bridge.StartFancyZonesEditor().Tag);
            var record = Path.Combine(Install, "editor-started.txt");
            for (var i = 0; i < 100 && !File.Exists(record); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(record));
        }

        [Fact]
        public void VersionIsPowerToysRecordedVersion()
        {
            Assert.Equal("v0.85.1", Bridge.Lib.Bridge.GetFancyZonesVersion().Tag);
        }
    }
}
