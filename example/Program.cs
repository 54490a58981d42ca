using System;
using System.Collections.Generic;
using System.Text.Json;
using Zalmenia.Monitor.Lib;
using B = Bridge.Lib.Bridge;

// A front end's first steps: find the monitors, set and read back a brightness, show the firmware.
// On Linux the build places the stand-in hubs and monitors beside this program.
OTAService.Instance.SetSetting("ZENTEVIK", "LANRALIN");

var rescan = B.Rescan();
Console.WriteLine($"Rescan: code {rescan.Code}, monitors {JsonSerializer.Serialize(rescan.Data)}, selected {rescan.Message}");

var set = B.SetBrightness(args.Length > 0 ? args[0] : "42");
Console.WriteLine($"SetBrightness: code {set.Code} {set.Message}");

var config = B.GetRemoteControlConfigData();
if (config.Data is Dictionary<int, Dictionary<string, int>> values)
{
    Console.WriteLine($"Brightness now {values[0x10]["Value"]} of {values[0x10]["Max"]}");
}

var firmware = B.GetFirmwareData();
Console.WriteLine($"Firmware: code {firmware.Code}, {JsonSerializer.Serialize(firmware.Data)}");
