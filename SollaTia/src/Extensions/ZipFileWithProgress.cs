using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.FileIO;

namespace SollaTia.Extensions;

/// <summary>
/// Extensions for the <see cref="ZipFile"/> class with progress indicator support.
/// </summary>
internal static class ZipFileWithProgress
{
    /// <summary>
    /// Creates a zip archive that contains the files and directories from the specified directory.
    /// <para>The <see cref="ZipFile.CreateFromDirectory(string,string)"/> method equivalent with progress support.</para>
    /// </summary>
    public static void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, IProgress<double> progress, CancellationToken cancelToken = default)
    {
        // Resolving to a full path first makes the enumeration below independent of the current
        // directory as it changes later.
        sourceDirectoryName = Path.GetFullPath(sourceDirectoryName);

        //Get the size of the directory before packing it
        var list = new DirectoryInfo(sourceDirectoryName).GetFiles("*", System.IO.SearchOption.AllDirectories);
        // The sum is taken once before packing; a file that grows or shrinks meanwhile makes the
        // reported ratio drift from 1.0 at the end.
        double totalBytes = list.Sum(f => f.Length);
        long currentBytes = 0;

        //Pack the files
        using (var archive = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create))
        {
            foreach (var file in list)
            {
                // The entry name is the path below the source folder, with '/' between folders, so
                // same-named files in different subfolders stay apart.
                string entryPath = Path.GetRelativePath(sourceDirectoryName, file.FullName).Replace(Path.DirectorySeparatorChar, '/');

                var archiveEntry = archive.CreateEntry(entryPath);
                archiveEntry.LastWriteTime = file.LastWriteTime;

                // Write file to the archive
                using (Stream source = File.OpenRead(file.FullName))
                using (Stream destination = archiveEntry.Open())
                {
                    // The source side is wrapped, so progress counts bytes read from disk, not
                    // compressed bytes written; 600 of 1,200 total bytes reports 0.5.
                    var progressStream = new StreamWithProgress(source,
                        new BasicProgress<int>(i =>
                        {
                            currentBytes += i;
                            // With no files or only empty files totalBytes is zero and the
                            // division gives NaN instead of a fraction.
                            progress.Report(currentBytes / totalBytes);
                        }),
                        null,
                        cancelToken);

                    progressStream.CopyTo(destination);
                }
            }
        }
    }

    /// <summary>
    /// Creates a zip archive that contains the files and directories from the specified directory list.
    /// <para>The <see cref="ZipFile.CreateFromDirectory(string,string)"/> method equivalent with progress support.</para>
    /// </summary>
    public static void CreateFromDirectoryList(List<string> sourceDirectories, string destinationArchiveFileName, IProgress<double> progress, CancellationToken cancelToken = default)
    {
        List<FileInfo> list = new List<FileInfo>();
        var entryPaths = new Dictionary<FileInfo, string>();

        // Files from all folders are gathered before any packing so the total size, and with it
        // the progress ratio, covers every folder.
        foreach (var dir in sourceDirectories)
        {
            //Get the list with all subdirectory files in the source directory
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
            var dirFiles = new DirectoryInfo(root).GetFiles("*", System.IO.SearchOption.AllDirectories);
            list.AddRange(dirFiles);
            // Each file's entry name starts with its source folder's name, e.g. logs/sub/a.txt.
            foreach (var f in dirFiles)
                entryPaths[f] = Path.GetRelativePath(Path.GetDirectoryName(root), f.FullName).Replace(Path.DirectorySeparatorChar, '/');
        }

        //Calculate the files size total
        double totalBytes = list.Sum(f => f.Length);
        long currentBytes = 0;

        //Pack the files
        using (var archive = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create))
        {
            foreach (var file in list)
            {
                // Entry names keep the source folder and the path below it, so same-named files
                // from different folders stay apart.
                string entryPath = entryPaths[file];

                var archiveEntry = archive.CreateEntry(entryPath);
                archiveEntry.LastWriteTime = file.LastWriteTime;

                // Write file to the archive
                using (Stream source = File.OpenRead(file.FullName))
                using (Stream destination = archiveEntry.Open())
                {
                    var progressStream = new StreamWithProgress(source,
                        new BasicProgress<int>(i =>
                        {
                            currentBytes += i;
                            progress.Report(currentBytes / totalBytes);
                        }),
                        null,
                        cancelToken);

                    progressStream.CopyTo(destination);
                }
            }
        }
    }

    /// <summary>
    /// Creates a zip archive containing specified files.
    /// <para>The <see cref="ZipFile.CreateFromDirectory(string,string)"/> method equivalent with progress support.</para>
    /// </summary>
    public static void CreateFromFileList(List<string> sourceFileList, string destinationArchiveFileName, IProgress<double> progress, CancellationToken cancelToken = default)
    {
        List<FileInfo> list = new List<FileInfo>();

        foreach (var file in sourceFileList)
        {
            // A missing path fails here while the list is being built, before the archive file is
            // created.
            list.Add(FileSystem.GetFileInfo(file));
        }

        //Calculate the files size total
        double totalBytes = list.Sum(f => f.Length);
        long currentBytes = 0;

        //Pack the files
        using (var archive = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create))
        {
            foreach (var file in list)
            {
                // Entries are named by file name only, so the same file listed twice is stored
                // twice under one name.
                string entryPath = Path.GetFileName(file.FullName);

                var archiveEntry = archive.CreateEntry(entryPath);
                archiveEntry.LastWriteTime = file.LastWriteTime;

                // Write file to the archive
                using (Stream source = File.OpenRead(file.FullName))
                using (Stream destination = archiveEntry.Open())
                {
                    var progressStream = new StreamWithProgress(source,
                        new BasicProgress<int>(i =>
                        {
                            currentBytes += i;
                            progress.Report(currentBytes / totalBytes);
                        }),
                        null,
                        cancelToken);

                    progressStream.CopyTo(destination);
                }
            }
        }
    }

    /// <summary>
    /// Creates a zip archive that contains the directory and the files.
    /// <para>The <see cref="ZipFile.CreateFromDirectory(string,string)"/> method equivalent with progress support.</para>
    /// </summary>
    public static void CreateFromDirectoryAndFile(string sourceDirectoryName, string sourceFileName, string destinationArchiveFileName, IProgress<double> progress, CancellationToken cancelToken = default)
    {
        // Either source may be null or empty; with both empty an archive with no entries is still
        // created.
        long currentBytes = 0;
        double totalBytes = 0;
        var list = new List<System.IO.FileInfo>();

        if (!string.IsNullOrEmpty(sourceDirectoryName))
        {
            //Get the size of the directory before packing it
            sourceDirectoryName = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDirectoryName));
            // This replaces the empty list from above, which is why the single file is added
            // afterwards and not before.
            list = new DirectoryInfo(sourceDirectoryName).GetFiles("*", System.IO.SearchOption.AllDirectories).ToList();
            totalBytes += list.Sum(f => f.Length);
        }

        if (!string.IsNullOrEmpty(sourceFileName))
        {
            var file = FileSystem.GetFileInfo(sourceFileName);
            list.Add(file);
            // The single file is counted in the same total so progress runs across directory and
            // file together.
            totalBytes += file.Length;
        }

        //Pack the files
        using (var archive = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create))
        {
            foreach (var file in list)
            {
                // The directory contents keep their path below the directory, and the single file
                // lands beside them at the archive root.
                string entryPath = !string.IsNullOrEmpty(sourceDirectoryName) && file.FullName.StartsWith(sourceDirectoryName + Path.DirectorySeparatorChar)
                    ? Path.GetRelativePath(sourceDirectoryName, file.FullName).Replace(Path.DirectorySeparatorChar, '/')
                    : Path.GetFileName(file.FullName);

                var archiveEntry = archive.CreateEntry(entryPath);
                archiveEntry.LastWriteTime = file.LastWriteTime;

                // Write file to the archive
                using (Stream source = File.OpenRead(file.FullName))
                using (Stream destination = archiveEntry.Open())
                {
                    var progressStream = new StreamWithProgress(source,
                        new BasicProgress<int>(i =>
                        {
                            currentBytes += i;
                            progress.Report(currentBytes / totalBytes);
                        }),
                        null,
                        cancelToken);

                    progressStream.CopyTo(destination);
                }
            }
        }
    }

    /// <summary>
    /// Extracts all the files of the zip archive to a directory on the file system.
    /// <para>The <see cref="ZipFile.ExtractToDirectory(string,string)"/> method equivalent with progress support.</para>
    /// </summary>
    public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, IProgress<double> progress, CancellationToken cancelToken = default)
    {
        long currentBytes;
        double totalBytes;

        // An empty destination means the current directory; resolving to a full path lets the
        // containment check compare like with like.
        string destinationRoot = Path.GetFullPath(string.IsNullOrEmpty(destinationDirectoryName) ? "." : destinationDirectoryName);
        // The trailing separator keeps a sibling such as "out2" from passing the prefix test for
        // "out".
        string destinationPrefix = Path.TrimEndingDirectorySeparator(destinationRoot) + Path.DirectorySeparatorChar;

        using (var archive = ZipFile.OpenRead(sourceArchiveFileName))
        {
            //Get the files list total size
            totalBytes = archive.Entries.Sum(e => e.Length);

            currentBytes = 0;

            //Unpack the files
            foreach (var file in archive.Entries)
            {
                // Combining and normalising resolves ".." segments and rooted names, so the check
                // below sees the real target.
                string destinationPath = Path.GetFullPath(Path.Combine(destinationRoot, file.FullName));

                // The comparison ignores case, matching how Windows paths compare.
                if (!destinationPath.StartsWith(destinationPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"The archive entry '{file.FullName}' is outside the destination directory.");
                }

                // Entries may name nested folders that do not exist yet, so their parent folders
                // are created on demand.
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? string.Empty);

                // A folder entry (a name ending in '/') has just been created above and holds no
                // data.
                if (file.Name.Length == 0)
                    continue;

                // Create truncates an existing file, so no bytes of a longer old file remain.
                using (Stream source = file.Open())
                using (Stream? destination = File.Create(destinationPath))
                {
                    //Wrap the Stream with the progress stream
                    Stream progressStream = new StreamWithProgress(destination,
                        null,
                        new BasicProgress<int>(i =>
                        {
                            currentBytes += i;
                            progress.Report(currentBytes / totalBytes);
                        }),
                        cancelToken);

                    // The destination side is wrapped here, so progress counts decompressed bytes
                    // written to disk.
                    source.CopyTo(progressStream);
                }

                // The timestamp is set after the stream is closed; setting it earlier would be
                // overwritten by the final write.
                File.SetLastWriteTime(destinationPath, file.LastWriteTime.LocalDateTime);
            }
        }
    }
}
