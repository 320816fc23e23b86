namespace FTM.Data.NextDB
{
    /// <summary>
    /// Format of a tree file: FileVersion is its user_version.
    /// </summary>
    public class FileDescriptor
    {
        public FileDescriptor(int fileVersion, int minorVersion)
        {
            FileVersion = fileVersion;
        }

        public int FileVersion { get; }
    }
}
