using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmenia.Com.Lib;
using Zalmenia.Monitor.Lib;

namespace Zalmenia.Equipment.Option.Lib.FancyZones
{
    /// <summary>
    /// FancyZones is a PowerToys module, so this service only edits PowerToys' own files and starts
    /// its editor. The folders are read on every call, so the environment variables
    /// ZALMENIA_POWERTOYS_SETTINGS and ZALMENIA_POWERTOYS_INSTALL can point them elsewhere at any time.
    /// </summary>
    public class FancyZonesService
    {
        private const string ModuleName = "FancyZones";
        private const string EditorFile = "PowerToys.FancyZonesEditor.exe";
        // Failure codes of this service, a group of their own beside the library's ErrorCode groups.
        private const int FailRead = unchecked((int)0xE300_0001);
        private const int FailWrite = unchecked((int)0xE300_0002);
        private const int FailUnknownSetting = unchecked((int)0xE300_0003);
        private const int FailSettingValue = unchecked((int)0xE300_0004);

        private static string SettingsFolder => Folder("ZALMENIA_POWERTOYS_SETTINGS",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "PowerToys"));
        private static string InstallFolder => Folder("ZALMENIA_POWERTOYS_INSTALL",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerToys"));
        private static string GeneralFile => Path.Combine(SettingsFolder, "settings.json");
        private static string ModuleFolder => Path.Combine(SettingsFolder, ModuleName);
        private static string ModuleFile => Path.Combine(ModuleFolder, "settings.json");

        /// <summary>
        /// Sets FancyZones in the "enabled" object of PowerToys' general settings; false when the
        /// file cannot be read or written.
        /// </summary>
        public bool EnableFancyZones(bool enable)
        {
            try
            {
                var general = Load(GeneralFile);
                if (general["enabled"] is not JObject enabled)
                    general["enabled"] = enabled = new JObject();
                enabled[ModuleName] = enable;
                File.WriteAllText(GeneralFile, general.ToString(Formatting.None));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the editor from the install folder without waiting; true when it started.
        /// </summary>
        public bool StartFancyZonesEditor()
        {
            var folder = InstallFolder;
            var editor = Path.Combine(folder, EditorFile);
            if (!File.Exists(editor))
                return false;
            // The editor is a window of its own: shown, no streams redirected, not waited for;
            // Executor returns this sentinel for a process started but not waited for.
            return Executor.Execute(fileName: editor, arguments: "", workingDirectory: folder,
                redirectStandardError: false, redirectStandardOutput: false, redirectStandardInput: false,
                windowStyle: ProcessWindowStyle.Normal, wait: false).Item1 == -1234567890;
        }

        /// <summary>
        /// PowerToys' version as recorded in its general settings ("powertoys_version"), or an
        /// empty string when it cannot be read.
        /// </summary>
        public string GetFancyZonesVersion()
        {
            try
            {
                return (string)Load(GeneralFile)["powertoys_version"] ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Data is a dictionary: "enabled" (bool), "settings" (module property name to its value)
        /// and "layouts" (layout file name without extension to its content), all as plain
        /// dictionaries, lists and values.
        /// </summary>
        public JsonResult GetFancyZonesData()
        {
            try
            {
                var general = Load(GeneralFile);
                var properties = ModuleProperties(Load(ModuleFile));
                var layouts = Directory.GetFiles(ModuleFolder, "*layout*.json").OrderBy(f => f, StringComparer.Ordinal)
                    .ToDictionary(Path.GetFileNameWithoutExtension, f => Plain(Load(f)));
                return JsonResult.Success(new Dictionary<string, object>
                {
                    ["enabled"] = (bool?)general["enabled"]?[ModuleName] ?? false,
                    ["settings"] = properties.Properties().ToDictionary(p => p.Name, p => Plain(ValueOf(p.Value))),
                    ["layouts"] = layouts,
                });
            }
            catch (Exception ex)
            {
                return JsonResult.Fail(FailRead, "Cannot read the FancyZones settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one existing module property, keeping its JSON type; on success the result is
        /// that of GetFancyZonesData.
        /// </summary>
        public JsonResult SetFancyZonesSetting(string settingName, string settingValue)
        {
            JObject module;
            try
            {
                module = Load(ModuleFile);
            }
            catch (Exception ex)
            {
                return JsonResult.Fail(FailRead, "Cannot read the FancyZones settings: " + ex.Message);
            }
            var property = settingName == null ? null : ModuleProperties(module)[settingName];
            if (property == null)
                return JsonResult.Fail(FailUnknownSetting, $"Unknown FancyZones setting '{settingName}'");
            var current = ValueOf(property);
            var value = Convert(current.Type, settingValue);
            if (value == null)
                return JsonResult.Fail(FailSettingValue, $"'{settingValue}' does not fit the {current.Type} setting {settingName}");
            current.Replace(value);
            try
            {
                File.WriteAllText(ModuleFile, module.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                return JsonResult.Fail(FailWrite, "Cannot write the FancyZones settings: " + ex.Message);
            }
            return GetFancyZonesData();
        }

        private static string Folder(string variable, string fallback)
        {
            var folder = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(folder) ? fallback : folder;
        }

        private static JObject Load(string file) => Parse(File.ReadAllText(file)) as JObject
            ?? throw new InvalidDataException(file + " does not hold a JSON object");

        // Date-like strings stay strings, so values are written back as they were read.
        private static JToken Parse(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader);
        }

        private static JObject ModuleProperties(JObject module) => module["properties"] as JObject ?? new JObject();

        // PowerToys wraps each module property as {"value": ...}; anything else is its own value.
        private static JToken ValueOf(JToken property) => property is JObject o && o.TryGetValue("value", out var v) ? v : property;

        // The new value in the type of the old one, or null when the text does not fit that type.
        private static JToken Convert(JTokenType type, string text)
        {
            if (text == null)
                return null;
            switch (type)
            {
                case JTokenType.Boolean:
                    return bool.TryParse(text, out var b) ? new JValue(b) : null;
                case JTokenType.Integer:
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? new JValue(i) : null;
                case JTokenType.Float:
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? new JValue(d) : null;
                case JTokenType.String:
                    return new JValue(text);
                default:
                    try
                    {
                        var token = Parse(text);
                        return token.Type == type ? token : null;
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
            }
        }

        // JSON as plain dictionaries, lists and values, so any serializer in the front end can write it.
        private static object Plain(JToken token) => token switch
        {
            JObject o => o.Properties().ToDictionary(p => p.Name, p => Plain(p.Value)),
            JArray a => a.Select(Plain).ToList(),
            JValue v => v.Value,
            _ => null,
        };
    }
}
