using System.Data.SQLite;
using System.IO;

namespace FTM.Data.DB.SQLite
{
    public static partial class SQLiteDataReaderExtensions
    {
        /// <summary>
        /// Reads the blob in 1024-byte chunks, as GetBlobBitmap does. An empty blob gives null.
        /// </summary>
        public static byte[] GetBlobBinary(this SQLiteDataReader reader, int columnIndex)
        {
            var buffer = new byte[1024];
            var stream = new MemoryStream();
            long bytesRead;
            do
            {
                bytesRead = reader.GetBytes(columnIndex, stream.Length, buffer, 0, 1024);
                stream.Write(buffer, 0, (int)bytesRead);
            } while (bytesRead == 1024);

            return stream.Length > 0 ? stream.ToArray() : null;
        }
    }
}
