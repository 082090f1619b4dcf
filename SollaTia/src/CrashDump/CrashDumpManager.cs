/*
 * Keeps the application's dump folder, including subfolders, down to a fixed number of files and
 * finds the latest one. Both methods list every file in it by creation time. CleanupOldDumps logs
 * them all and then deletes the oldest ones. GetNewestDump returns the path of the most recent
 * file.
 */
using System;
using System.IO;
using System.Linq;
using static SollaTia.Logger.CommonLoggers;
using WireSock.Core.Native;

namespace SollaTia.CrashDump;

public static class CrashDumpManager
{
    /// <summary>
    /// The upper bound on kept files; any excess is removed oldest first.
    /// </summary>
    private const int _maxDumpFilesAmount = 5;

    public static void CleanupOldDumps()
    {
        var dumpFolderPath = ApplicationEx.AppDumpFolderPath;
        if (!Directory.Exists(dumpFolderPath))
        {
            return;
        }
        // Ascending order puts the oldest files first, so the delete loop removes those.
        var filesInfo = new DirectoryInfo(dumpFolderPath)
            .GetFiles("*", SearchOption.AllDirectories).OrderBy(f => f.CreationTime).ToList();
        var amount = filesInfo.Count;
        if (amount > 0)
        {
            AppLogger.Info($"[CleanupOldDumps] detecte {amount} crash dumps:");
            foreach (var fileInfo in filesInfo)
            {
                AppLogger.Info($"{fileInfo.FullName} created at {fileInfo.CreationTime}");
            }
        }
        if (amount > _maxDumpFilesAmount)
        {
            foreach (var fi in filesInfo)
            {
                try
                {
                    File.Delete(fi.FullName);
                    AppLogger.Info($"[CleanupOldDumps] deleted old dump file {fi.FullName} created at {fi.CreationTime}");
                }
                catch (Exception ex)
                {
                    AppLogger.Error("[CleanupOldDumps] Failed to delete file " + fi.FullName + ". error=" +
                                    ex.Message);
                }

                // Each attempt lowers the count, even a failed delete. With 8 files: 8→7→6→5, so
                // three oldest are tried and the loop stops.
                if (--amount <= _maxDumpFilesAmount)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns the newest dump, or an empty string when none exist.
    /// </summary>
    public static string GetNewestDump()
    {
        var retVal = string.Empty;
        // As in CleanupOldDumps, a folder never created holds no dumps.
        if (!Directory.Exists(ApplicationEx.AppDumpFolderPath))
        {
            return retVal;
        }
        // Descending order makes index 0 the newest file.
        var dumpsList = new DirectoryInfo(ApplicationEx.AppDumpFolderPath)
            .GetFiles("*", SearchOption.AllDirectories).OrderByDescending(f => f.CreationTime).ToList();
        if (dumpsList.Count > 0)
        {
            retVal = dumpsList[0].FullName;
        }
        return retVal;
    }
}
