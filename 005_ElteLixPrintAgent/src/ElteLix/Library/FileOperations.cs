/*
 * Deletes files and directories, with variants that turn any exception into a false return instead
 * of letting it propagate.
 */
using System;
using System.IO;

namespace ElteLix.Library
{
    public static class FileOperations
    {
        /// <summary>
        /// Deletes a File.
        /// </summary>
        public static void DeleteFile(string fileName)
        {
            // Clearing attributes first lets a read-only file be deleted. This call throws if the
            // file is missing, so DeleteFileNoThrow returns false for a nonexistent path.
            File.SetAttributes(fileName, FileAttributes.Normal);
            File.Delete(fileName);
        }

        public static bool DeleteFileNoThrow(string fileName)
        {
            bool result = false;

            try
            {
                DeleteFile(fileName);
                result = true;
            }
            catch (Exception)
            {
            }

            return result;
        }

        public static bool DeleteDirectoryNoThrow(string directoryName)
        {
            return DeleteDirectoryNoThrow(directoryName, recursive: true);
        }

        public static bool DeleteDirectoryNoThrow(string directoryName, bool recursive)
        {
            bool result = false;

            try
            {
                // A non-recursive delete throws on a non-empty directory, and that comes back as
                // false.
                Directory.Delete(directoryName, recursive);
                result = true;
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
