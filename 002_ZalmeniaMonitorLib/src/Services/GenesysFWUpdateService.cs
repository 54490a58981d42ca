using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalmenia.Monitor.Lib.Services
{
    /// <summary>
    /// The Genesys hub is driven through its vendor's command-line tool, which lies beside the
    /// assemblies in Genesys/ unless ZALMENIA_GENESYS_TOOL names another path.
    /// </summary>
    internal class GenesysFWUpdateService : OTAServiceBase
    {
        private static GenesysFWUpdateService instance;
        private GenesysFWUpdateService() { }
        internal static GenesysFWUpdateService Instance => instance ?? (instance = new GenesysFWUpdateService());

        private static string ToolPath => Environment.GetEnvironmentVariable("ZALMENIA_GENESYS_TOOL")
            ?? Path.Combine(AppContext.BaseDirectory, "Genesys", "GenesysHubTool.exe");

        private MonitorInformation monitorInformation = new MonitorInformation();

        /// <summary>
        /// Runs the tool and gathers its output lines; each line is also handed to onLine.
        /// </summary>
        private (int code, List<string> output) Run(string arguments, Action<string> onLine = null)
        {
            if (!File.Exists(ToolPath))
            {
                throw new FileNotFoundException("Genesys tool not found", ToolPath);
            }

            var output = new List<string>();
            var (code, _) = Executor.Execute(fileName: ToolPath, arguments: arguments, workingDirectory: Path.GetDirectoryName(ToolPath),
                outputDataRecived: (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        return;
                    }
                    lock (output)
                    {
                        output.Add(e.Data);
                    }
                    onLine?.Invoke(e.Data);
                });
            Logger.Log($"[Genesys] {arguments} : {code} {Logger.ToLog(output)}");
            return (code, output);
        }

        /// <summary>
        /// The tool answers "Name: value" lines.
        /// </summary>
        private (int code, Dictionary<string, string> info) QueryInfo()
        {
            var (code, output) = Run("-info");
            return (code, output.Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim()));
        }

        internal void Init()
        {
            Logger.PrintInfo($"[Genesys] {ToolPath} version {GetGenesysPackageVersion()}");
        }

        internal string GetGenesysPackageVersion()
        {
            // An absent tool is an expected state (no Genesys package installed), not a fault.
            if (!File.Exists(ToolPath))
            {
                return "0.0.0.0";
            }
            var (code, output) = Run("-version");
            return code == 0 && output.Count > 0 ? output[0].Trim() : "0.0.0.0";
        }

        internal (uint, MonitorInformation) GetMonitorInfo()
        {
            var (code, info) = QueryInfo();
            if (code != 0)
            {
                return ((uint)ErrorCode.Fail_GetMonitorInfo_Genesys, new MonitorInformation());
            }

            monitorInformation = new MonitorInformation
            {
                ScalerModelName = info.GetValueOrDefault("ModelName", string.Empty),
                ScalerFirmwareVersion = info.GetValueOrDefault("Version", string.Empty),
                ScalerBomInfo = info.GetValueOrDefault("BOM", string.Empty),
            };
            return ((uint)ErrorCode.Success, monitorInformation);
        }

        internal (uint, Dictionary<string, string[]>) GetMonitorInfoDemo()
        {
            var (code, info) = QueryInfo();
            var result = code == 0 ? ErrorCode.Success : ErrorCode.Fail_GetMonitorInfo_Genesys;
            return ((uint)result, info.ToDictionary(i => i.Key, i => new[] { $"{result}", i.Value }));
        }

        internal ErrorCode UpdateFirmversion(string fwFile, Action<double> progress, bool disableCheck = false)
        {
            if (!ExtractFile(fwFile, out string updateBin))
            {
                return ErrorCode.Fail_UpdateFirmversion_ExtractFile;
            }

            // As for the scalers, the file name must carry the model name read last.
            if (!disableCheck && (string.IsNullOrEmpty(monitorInformation.ScalerModelName) || !Path.GetFileName(updateBin).Contains(monitorInformation.ScalerModelName)))
            {
                Logger.LogInfo("binFilePath Error:" + updateBin);
                return ErrorCode.Fail_FirmwareUpdate_InvalidFileName;
            }

            progress?.Invoke(0);
            var (code, _) = Run($"-update \"{updateBin}\"", line =>
            {
                var m = Regex.Match(line, @"Progress:\s*(\d+)");
                if (m.Success)
                {
                    progress?.Invoke(double.Parse(m.Groups[1].Value));
                }
            });
            return code == 0 ? ErrorCode.Success : ErrorCode.Fail_ISPFlow_Genesys;
        }
    }
}
