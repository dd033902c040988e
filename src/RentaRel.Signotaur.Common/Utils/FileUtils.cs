namespace RentaRel.Signotaur.Common.Utils;

using System.IO;
using System.Text;
using System.Threading;

public static class FileUtils
{
    /// <summary>
    /// Best-effort delete: a null, empty or missing path does nothing, and any exception from the
    /// delete is swallowed, so callers cannot tell whether the file is actually gone.
    /// </summary>
    public static void SafeDelete(string? path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the parent directory of <paramref name="filePath"/> if it does not already exist.
    /// </summary>
    /// <remarks>
    /// Safe to call with a path whose directory is a drive root (e.g. <c>C:\database.db</c>) —
    /// <see cref="Directory.CreateDirectory(string)"/> on an existing drive root is a no-op.
    /// </remarks>
    public static string? EnsureDirectoryFor(string filePath)
    {
        // GetDirectoryName gives null for a root path and an empty string for a bare file name; in
        // both cases there is nothing to create and null is returned.
        string? directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }
        // we don't want this to throw if the directory already exists
        Directory.CreateDirectory(directory);
        return directory;
    }




    /// <summary>
    /// Tries to rename the specified file to a new name, optionally overwriting an existing file.
    /// </summary>
    /// <remarks>
    /// If the destination file already exists, the method keeps it as a backup file with a ".bak" extension while
    /// the rename takes place. Where a replace is not possible, the existing file is copied to the backup location,
    /// deleted, and the source file is moved to the destination file name.
    /// </remarks>
    /// <param name="sourceFilePath">The current path of the file to rename. <paramref name="sourceFilePath"/> may be an absolute or relative path.</param>
    /// <param name="commonPath">The directory in which the file will be renamed. This directory will be created if it does not already exist. Must be a valid, non-empty
    /// directory path.</param>
    /// <param name="targetFileName">The new name for the file, including the file extension. This parameter should not include any directory path
    /// information.</param>
    /// <param name="destinationFilePath">When this method returns, contains the full path of the destination file once it could be determined;
    /// otherwise, <see langword="null"/>.</param>
    /// <param name="errorMessage">When this method returns false, contains the reason the rename failed; otherwise, <see langword="null"/>.</param>
    /// <param name="overwriteExisting">A value indicating whether to overwrite an existing file with the same name in the destination directory. If
    /// <see langword="true"/>, an existing file will be replaced; otherwise, the rename operation will fail if the destination
    /// file exists.</param>
    /// <param name="overwriteReadOnly">A value indicating whether to overwrite existing read-only files in the destination directory. Only takes effect when <paramref name="overwriteExisting"/> is <see langword="true"/>.</param>
    /// <returns>true if the file was successfully renamed; otherwise, false.</returns>
    public static bool TryRenameFile(string sourceFilePath, string commonPath, string targetFileName, out string? destinationFilePath, out string? errorMessage, bool overwriteExisting = false, bool overwriteReadOnly = false)
    {
        // Both out values are set first so that every early return below leaves them defined.
        errorMessage = null;
        destinationFilePath = null;
        try
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath) || string.IsNullOrWhiteSpace(targetFileName))
            {
                errorMessage = "Source file path and target file name must be provided.";
                return false;
            }

            // CreateDirectory also returns an existing directory; a null or empty commonPath
            // throws here and ends in the outer catch as an error message.
            var destinationDir = Directory.CreateDirectory(commonPath);

            var sourceFile = new FileInfo(sourceFilePath);
            if (sourceFile.Directory == null)
            {
                errorMessage = "Source file directory could not be determined: " + sourceFilePath;
                return false;
            }
            // From here on destinationFilePath is filled in, even on the failure returns that
            // follow.
            destinationFilePath = Path.Combine(destinationDir.FullName, targetFileName);

            var destFile = new FileInfo(destinationFilePath);
            if (destFile.Directory == null)
            {
                errorMessage = "Destination file directory could not be determined: " + destinationFilePath;
                return false;
            }

            // This is the only branch that writes: either nothing is at the destination, or the
            // caller allowed overwriting it.
            if (!destFile.Exists || overwriteExisting)
            {
                if (destFile.Exists)
                {
                    // Without this, replacing or deleting a read-only destination throws and the
                    // call ends in the outer catch.
                    if (overwriteReadOnly)
                    {
                        destFile.Attributes = destFile.Attributes & ~FileAttributes.ReadOnly;
                    }

                    // Normal rename can fail when the directory is on a different drive, so in that case we copy the file and then move it instead

                    // pick a free backup name for the existing file (if backups already exist then we increment the number)
                    FileInfo backupFile = new FileInfo(destFile.FullName + ".bak");
                    // Example: if "x.db.bak" and "x.db.bak1" both exist, the loop settles on
                    // "x.db.bak2".
                    int i = 1;
                    while (backupFile.Exists)
                    {
                        backupFile = new FileInfo($"{destFile.FullName}.bak{i++}");
                    }

                    bool renamed = false;

                    // Drive types are read from the roots of both paths to decide whether
                    // File.Replace is attempted at all.
                    DriveInfo destinationDrive = new(destFile.Directory.Root.FullName);
                    DriveInfo sourceDrive = new(sourceFile.Directory.Root.FullName);

                    // only attempt the replace when both files are on fixed drives, otherwise we use the copy/delete/move method which is slower but more reliable
                    if (sourceDrive.DriveType == DriveType.Fixed && destinationDrive.DriveType == DriveType.Fixed)
                    {
                        try
                        {
                            // Replace puts the source at the destination and the old destination
                            // at the backup path in one call; true ignores metadata merge errors.
                            sourceFile.Replace(destFile.FullName, backupFile.FullName, true);
                            renamed = true;
                        }
                        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException)
                        {
                            // thrown if the destination drive does not support the replace operation, or (IOException) if source and destination are on two different volumes, so we just ignore it and fall through to the copy/delete/move method which will work on all file systems
                            renamed = false;
                        }
                    }
                    // Reached when either drive is not fixed or Replace threw.
                    if (!renamed)
                    {
                        // keep a copy of the existing destination as a backup before deleting it
                        if (destFile.Exists)
                        {
                            try
                            {
                                // If the copy fails, the destination is still deleted below, so no
                                // backup survives in that case.
                                File.Copy(destFile.FullName, backupFile.FullName);
                            }
                            catch
                            {
                                // if we can't copy then just continue, the important thing is to move the new file into place
                            }
                            Thread.Sleep(1); // small delay to help with file handle issues after copying
                            destFile.Delete();
                        }
                        // The destination was deleted just above, so a move without overwrite does
                        // not collide with it.
                        File.Move(sourceFile.FullName, destFile.FullName);
                    }
                    // now try to cleanup our backup file, this is a best effort operation, there may be a valid reason the file is locked so we just ignore any exceptions here and let the .bak file remain
                    try
                    {
                        // FileInfo caches Exists from when it was built, before Replace or Copy
                        // created the backup, so it must be refreshed.
                        backupFile.Refresh();
                        if (backupFile.Exists)
                        {
                            backupFile.Delete();
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore errors deleting the backup, we can clean it up later
                    }
                    // On success the backup is removed, so a .bak file remains only when that
                    // delete failed.
                    return true;
                }

                // No existing destination: a plain move, with no backup involved.
                File.Move(sourceFile.FullName, destFile.FullName);
                return true;
            }
            errorMessage = "Destination file already exists: " + destinationFilePath;
            return false;
        }
        catch (Exception ex)
        {
            // Exceptions from any step land here, so the method never throws; destinationFilePath
            // keeps whatever value it had reached.
            errorMessage = "An error occurred while renaming the file: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Attempts to safely copy a file from the specified source path to the destination path, with optional overwrite
    /// and backup behavior.
    /// </summary>
    /// <remarks>
    /// If the destination file exists and overwrite is enabled, the method optionally creates a backup of the
    /// existing file using a ".bak" extension. If the copy fails and a backup was created, the destination file is
    /// restored to its original state. Without a backup, the source file is moved over the existing destination.
    /// This method does not throw exceptions on file access errors; instead, it returns
    /// a failure result with an error message.
    /// </remarks>
    /// <param name="sourceFilePath">The full path of the file to copy. This file must exist.</param>
    /// <param name="destinationFilePath">The full path where the file will be copied. If a file already exists at this location, it will be overwritten if
    /// allowed.</param>
    /// <param name="overwrite">Specifies whether an existing file at the destination path can be overwritten. Set to <see langword="true"/> to
    /// overwrite; otherwise, <see langword="false"/>.</param>
    /// <param name="useBackupFile">Specifies whether to create a backup of the existing destination file before overwriting. Set to <see
    /// langword="true"/> to create a backup with a ".bak" extension; otherwise, <see langword="false"/>.</param>
    /// <returns>A result indicating whether the copy operation succeeded. If unsuccessful, contains an error message
    /// describing the failure.</returns>
    public static Result SafeCopyFile(string sourceFilePath, string destinationFilePath, bool overwrite = true, bool useBackupFile = true)
    {
        // These checks run outside the try, so they never touch the backup logic.
        if (!File.Exists(sourceFilePath))
        {
            return Result.Error("Source file does not exist");
        }

        if (File.Exists(destinationFilePath) && !overwrite)
        {
            return Result.Error("Destination file exists and overwrite is false");
        }

        string? backupPath = null;
        try
        {
            if (File.Exists(destinationFilePath))
            {
                var destInfo = new FileInfo(destinationFilePath);

                // Clear read-only
                if (destInfo.IsReadOnly)
                {
                    // A read-only destination cannot be moved aside or deleted below, so the flag
                    // is cleared first.
                    destInfo.IsReadOnly = false;
                }

                // Optional backup
                if (useBackupFile)
                {
                    // The backup name is fixed, and an older .bak is deleted rather than given a
                    // numbered name as in TryRenameFile.
                    backupPath = destinationFilePath + ".bak";

                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }

                    // Moving the destination aside leaves the path empty for the non-overwriting
                    // copy below.
                    File.Move(destinationFilePath, backupPath);
                }
                else
                {
                    // try to overwrite the file directly
                    try
                    {
                        // This branch runs only when the destination exists, and it consumes the
                        // source; when there is no destination the source is copied and kept.
                        File.Move(sourceFilePath, destinationFilePath, overwrite: true);
                        return Result.Success;
                    }
                    catch (IOException)
                    {
                        // Retry delete + move approach
                        File.Delete(destinationFilePath);
                        // backupPath is still null here, so if this throws the outer catch has
                        // nothing to restore.
                        File.Move(sourceFilePath, destinationFilePath);
                        return Result.Success;
                    }
                }
            }

            // The destination has been moved aside or was never there, so a file that appears at
            // that path in the meantime makes this copy fail and triggers the restore.
            File.Copy(sourceFilePath, destinationFilePath, overwrite: false);

            // Success: remove backup
            if (backupPath != null && File.Exists(backupPath))
            {
                // A backup that cannot be deleted does not turn the copy into a failure.
                try { File.Delete(backupPath); }
                catch { }
            }

            return Result.Success;
        }
        catch (Exception ex)
        {
            // Restore backup if needed
            if (backupPath != null && File.Exists(backupPath))
            {
                try
                {
                    // Any partial copy at the destination is removed so the backup can be moved
                    // back to its name.
                    if (File.Exists(destinationFilePath))
                    {
                        File.Delete(destinationFilePath);
                    }
                    File.Move(backupPath, destinationFilePath);
                }
                catch { }
            }

            return Result.Error("Copy failed: " + ex.Message);
        }
    }


    /// <summary>
    /// Writes all bytes into a temporary file then replaces the target file.
    /// If an error occurs, this method will attempt to clean up the temporary file and rethrow the exception.
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="bytes"></param>
    public static void WriteFileAtomicOverwrite(string filePath, byte[] bytes)
    {
        // The parent directory must exist before the temp file can be written beside the target.
        EnsureDirectoryFor(filePath);
        // The temp file sits next to the target, so the move is a rename within the same
        // directory; every writer to the same path uses this same temp name.
        string tempPath = filePath + ".tmp";

        try
        {
            File.WriteAllBytes(tempPath, bytes);
            // Readers see either the old file or the complete new one, never a half-written
            // target.
            File.Move(tempPath, filePath, true);
        }
        catch
        {
            // The temp file is removed, then the original exception is rethrown with its stack
            // intact.
            SafeDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Writes all text into a temporary file then replaces the target file.
    /// If an error occurs, this method will attempt to clean up the temporary file and rethrow the exception.
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="contents"></param>
    public static void WriteFileAtomicOverwrite(string filePath, string contents, Encoding encoding)
    {
        // Same sequence as the byte overload; only the write step differs.
        EnsureDirectoryFor(filePath);
        string tempPath = filePath + ".tmp";

        try
        {
            File.WriteAllText(tempPath, contents, encoding);
            File.Move(tempPath, filePath, true);
        }
        catch
        {
            SafeDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Copies only the top-level files, not subdirectories. A missing source does nothing, existing
    /// files with the same names are overwritten, and other files in the destination are left
    /// alone.
    /// </summary>
    public static void CopyDirectoryFiles(string source, string destination)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        Directory.CreateDirectory(destination);

        foreach (var file in Directory.EnumerateFiles(source))
        {
            File.Copy(
                file,
                Path.Combine(destination, Path.GetFileName(file)),
                overwrite: true);
        }
    }



    /// <summary>
    /// A missing source counts as success, so calling this again after a completed move is
    /// harmless.
    /// </summary>
    public static Result SafeMoveFile(string source, string destination, bool overwrite = false)
    {
        try
        {
            if (!File.Exists(source))
            {
                return Result.Success;
            }

            // Checked up front so the caller gets a readable message instead of the IOException
            // File.Move would throw.
            if (!overwrite && File.Exists(destination))
            {
                return Result.Error($"Destination already exists: " + destination);
            }

            // ✅ Ensure parent directory exists
            EnsureDirectoryFor(destination);

            // Only access and I/O errors become a Result; argument errors from bad paths still
            // propagate.
            File.Move(source, destination, overwrite);
            return Result.Success;
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error($"Access denied moving '{source}' to '{destination}': {ex.Message}", ex);
        }
        catch (IOException ex)
        {
            return Result.Error($"I/O error moving '{source}' to '{destination}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Writes all bytes into a temporary file then replaces the target file using atomic replace/move.
    /// If an error occurs, cleans up the temporary file and rethrows the exception.
    /// </summary>
    /// <param name="filePath">Destination file path.</param>
    /// <param name="bytes">Bytes to write.</param>
    public static void WriteFileAtomically(string filePath, byte[] bytes)
    {
        // Unlike WriteFileAtomicOverwrite, the parent directory is not created here.
        var tmpPath = filePath + ".tmp";

        try
        {
            File.WriteAllBytes(tmpPath, bytes);

            if (File.Exists(filePath))
            {
                // A null backup name means File.Replace keeps no copy of the previous target.
                File.Replace(tmpPath, filePath, null);
            }
            else
            {
                // The target was absent at the check above; if it appears before this move, the
                // move throws and the temp file is cleaned up.
                File.Move(tmpPath, filePath);
            }
        }
        catch
        {
            SafeDelete(tmpPath);
            throw;
        }
    }

    /// <summary>
    /// Attempts to write all bytes to a temporary file and then atomically replace/move the target file.
    /// </summary>
    /// <param name="filePath">Destination file path.</param>
    /// <param name="bytes">Bytes to write.</param>
    /// <returns>Result indicating success or failure with error details.</returns>
    public static Result TryWriteFileAtomically(string filePath, byte[] bytes)
    {
        try
        {
            WriteFileAtomically(filePath, bytes);
            return Result.Success;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Unlike the I/O branch, the message leaves out ex.Message. Exception types other than
            // these two still propagate.
            return Result.Error($"Access denied writing {filePath}", ex);
        }
        catch (IOException ex)
        {
            return Result.Error($"I/O error writing {filePath}: {ex.Message}", ex);
        }
    }





    


    public static bool AreFilesIdentical(FileInfo file1, FileInfo file2)
    {
        // Files of different length cannot match, so neither file is read in that case.
        if (file1.Length != file2.Length)
        {
            return false;
        }

        using (var stream1 = file1.OpenRead())
        using (var stream2 = file2.OpenRead())
        {
            var buffer1 = new byte[8192];
            var buffer2 = new byte[8192];
            int read;
            // Two empty files skip the loop and compare equal.
            while ((read = stream1.Read(buffer1, 0, 8192)) > 0)
            {
                int read2 = stream2.Read(buffer2, 0, 8192);
                // A different read count is treated as a mismatch, even though the lengths
                // matched.
                if (read != read2 || !buffer1.AsSpan(0, read).SequenceEqual(buffer2.AsSpan(0, read2)))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
