/*
 * Keeps the file name of a storage that subclasses open and close, and works on that file
 * directly: Delete closes it first and then removes the file, and TryGetFileSize reads the file's
 * length without throwing.
 */
using System;
using System.IO;

namespace FTM.Data.NextDB
{
    /// <summary>
    /// Storage over one file name.
    /// </summary>
    public abstract class StorageProvider
    {
        protected StorageProvider(string filename)
        {
            FileName = filename;
        }

        public string FileName { get; }

        public bool IsReadOnly { get; protected set; }

        public abstract bool IsOpen { get; }

        protected abstract void Close();

        /// <summary>
        /// Closes the storage and deletes its file.
        /// </summary>
        protected void Delete()
        {
            // Close runs before the delete so that the subclass lets go of the file first.
            Close();
            if (File.Exists(FileName))
            {
                File.Delete(FileName);
            }
        }

        protected bool TryGetFileSize(out long fileSize)
        {
            try
            {
                // A missing file or an invalid name throws here, and that gives false with a size
                // of 0.
                fileSize = new FileInfo(FileName).Length;
                return true;
            }
            catch (Exception)
            {
                fileSize = 0;
                return false;
            }
        }
    }
}
