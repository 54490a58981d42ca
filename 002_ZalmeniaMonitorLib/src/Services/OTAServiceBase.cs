/*
 * Prepares firmware for an over-the-air update flow by turning a path to a .bin, .zip or .rar file
 * into the path of a .bin file. An archive is accepted only when its extension and its first two
 * bytes both match, which IsFileType checks against a FileHeaders value. A matching archive is
 * unpacked into a fresh numbered folder beside it, and the first .bin found there is chosen.
 * WaitWithProgress lets subclasses block on an update task while polling a progress callback, and
 * the members share no instance state.
 */
using System.IO;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
namespace Zalmenia.Monitor.Lib.Services
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal abstract class OTAServiceBase
    {
        #region Protected Methods

        /// <summary>
        /// Reads the first two bytes and joins their decimal forms with no separator, so bytes 1
        /// and 23 give "123", then compares that text with sClassCode. A file shorter than two
        /// bytes throws inside the try and is logged, leaving only what was read so far. A null
        /// path returns false, but a missing file throws from FileStream to the caller.
        /// </summary>
        protected bool IsFileType(string sFilePath, string sClassCode)
        {
            if (sFilePath != null)
            {
                using (var fileStream = new FileStream(sFilePath, FileMode.Open, FileAccess.Read))
                {
                    using (var binaryReader = new BinaryReader(fileStream))
                    {
                        var sBit = "";
                        try
                        {
                            sBit = binaryReader.ReadByte().ToString();
                            var bByte = binaryReader.ReadByte();
                            sBit += bByte.ToString();
                        }
                        catch (Exception ex)
                        {
                            Logger.PrintError($"[IsFileType] 在试图判断文件类型时产生了异常：{ex}");
                        }
                        if (sBit == sClassCode)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Blocks until the update task ends, reporting the flow's progress meanwhile.
        /// </summary>
        protected static ErrorCode WaitWithProgress(Task<ErrorCode> task, Action<double> progress, Func<int> programProgress)
        {
            // Each loop turn sleeps about two seconds and reports progress halfway through, so a
            // finished task can go unnoticed for up to two seconds.
            while (!task.IsCompleted)
            {
                Thread.Sleep(1000);
                progress?.Invoke(programProgress());
                Thread.Sleep(1000);
            }
            // This extra report after the loop makes sure the last progress value is sent even
            // when the task finished during a sleep.
            progress?.Invoke(programProgress());
            // A faulted task rethrows here, wrapped in an AggregateException.
            return task.Result;
        }

        /// <summary>
        /// Returns false only when extraction throws or no path could be resolved. An archive with
        /// no .bin inside still returns true with updateBin empty, so callers must check updateBin
        /// as well as the result.
        /// </summary>
        protected bool ExtractFile(string binOrZip, out string updateBin)
        {
            updateBin = string.Empty;
            string dstFolder = string.Empty;
            // The extension is lowercased, so ".ZIP" passes, but the header must match too; a
            // renamed file with the wrong leading bytes falls through to the .bin branch.
            if (Path.GetExtension(binOrZip).ToLower() == ".zip" && IsFileType(binOrZip, ((int)FileHeaders.ZIP).ToString() ?? string.Empty)
                || (Path.GetExtension(binOrZip).ToLower() == ".rar" && IsFileType(binOrZip, ((int)FileHeaders.RAR).ToString() ?? string.Empty)))
            {
                try
                {
                    // Uses the first FirmwareExtract<i> folder beside the archive that either does
                    // not exist or can be deleted. If deleting FirmwareExtract0 throws, the error
                    // is logged and FirmwareExtract1 is tried next.
                    for (int i = 0; i < int.MaxValue; i++)
                    {
                        string folder = Path.Join(Path.GetDirectoryName(binOrZip), "FirmwareExtract" + i);
                        if (!Directory.Exists(folder))
                        {
                            dstFolder = Path.Join(Path.GetDirectoryName(binOrZip), "FirmwareExtract" + i);
                            Directory.CreateDirectory(dstFolder);
                            break;
                        }
                        else
                        {
                            try
                            {
                                Directory.Delete(folder, true);
                                if (!Directory.Exists(folder))
                                {
                                    dstFolder = Path.Join(Path.GetDirectoryName(binOrZip), "FirmwareExtract" + i);
                                    Directory.CreateDirectory(dstFolder);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.PrintDebug($"[ExtractFile] {ex}");
                            }
                        }
                    }
                    // ZIP files are opened for random access through ArchiveFactory, and anything
                    // else that reached here, RAR, is read forward-only from a stream.
                    if (IsFileType(binOrZip, ((int)FileHeaders.ZIP).ToString() ?? string.Empty))
                    {
                        using (var archive = ArchiveFactory.Open(binOrZip))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                if (!entry.IsDirectory)
                                {
                                    Logger.PrintInformation("[ExtractFile] Extract Zip File : " + entry.Key);
                                    // ExtractFullPath keeps each entry's subfolders, and Overwrite
                                    // replaces same-named files in the folder.
                                    entry.WriteToDirectory(dstFolder, new ExtractionOptions() { ExtractFullPath = true, Overwrite = true });
                                }
                            }
                        }
                    }
                    else
                    {
                        using (var stream = File.OpenRead(binOrZip))
                        {
                            using (var reader = ReaderFactory.Open(stream))
                            {
                                while (reader.MoveToNextEntry())
                                {
                                    if (!reader.Entry.IsDirectory)
                                    {
                                        Logger.PrintInformation("[ExtractFile] Extract Rar File : " + reader.Entry.Key);
                                        reader.WriteEntryToDirectory(dstFolder, new ExtractionOptions() { ExtractFullPath = true, Overwrite = true });
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.PrintError($"[ExtractFile] 在试图解压 bin 文件所在压缩文件时发生了异常：{ex}");
                    return false;
                }
            }
            else
            {
                // This check is case-sensitive, unlike the archive check: "x.BIN" leaves updateBin
                // and dstFolder empty, so the method logs an error and returns false.
                if (Path.GetExtension(binOrZip) == ".bin")
                    updateBin = binOrZip;
            }

            if (!string.IsNullOrEmpty(dstFolder))
            {
                // The search includes subfolders, and only the first path GetFiles returns is
                // kept; which file comes first depends on enumeration order, which the API does
                // not guarantee.
                var binPaths = Directory.GetFiles(dstFolder, "*.bin", SearchOption.AllDirectories);
                foreach (var path in binPaths)
                {
                    updateBin = path;
                    break;
                }
            }
            else if(string.IsNullOrEmpty(updateBin))
            {
                Logger.PrintError("[ExtractFile] 在试图获取 bin 文件的解压路径时发生了错误：binPath 为空");
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Each value is compared as the decimal text produced by IsFileType, and only ZIP and RAR
        /// are used here. Several members share a value, so a value cannot be turned back into a
        /// single name.
        /// </summary>
        protected enum FileHeaders
        {
            JPG = 255216,    //JPEG (jpg)
            GIF = 7173,   //GIF (gif)
            BMP = 6677,   //Windows Bitmap (bmp)
            TIFF = 7373,   //TIFF (tif)
            PNG = 13780,   //Portable Network Graphic (png)
            COM = 7790,   //Windows Executable (commonly com)
            EXE = 7790,   //Windows Executable (exe)
            DLL = 7790,   //Windows Executable (dll)
            RAR = 8297,   //RAR Archive (rar)
            ZIP = 8075,   //ZIP Archive (zip)
            XML = 6063,   //XML (xml)
            HTML = 6033,   //HTML (html)
            ASPX = 239187,   //ASPX (aspx)
            CS = 117115,   //CS (cs)
            JS = 119105,   //JS (js)
            TXT = 210187,   //TXT (txt)
            SQL = 255254,   //SQL (sql)
            BAT = 64101,   //BAT (bat)
            BTSEED = 10056,   //BitTorrent (torrent)
            RDP = 255254,   //Remote Desktop (rdp)
            PSD = 5666,   //Photoshop (psd)
            PDF = 3780,  //Adobe Acrobat (pdf)
            CHM = 7384,   //CHM (chm)
            LOG = 70105,   //LOG (log)
            REG = 8269,   //REG (REGISTRY)
            HLP = 6395,   //HLP (HLP)
            DOC = 208207,  //Microsoft Office (doc)
            XLS = 208207,  //Microsoft Office (xls)
            DOCX = 208207, //Microsoft Office (docx)
            XLSX = 208207, //Microsoft Office (xlsx)
        }
    }
}
