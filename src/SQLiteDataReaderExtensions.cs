/*
 * Extension methods that read SQLite columns into .NET values, turning database NULL into null, or
 * into 0 for integers. GetObject picks a typed reader from a ColumnType. GetBlobBitmap streams a
 * blob in 1024-byte chunks into a Bitmap.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO;

namespace FTM.Data.DB.SQLite
{
    public static partial class SQLiteDataReaderExtensions
    {
        public static string GetBlobString(this SQLiteDataReader reader, int columnIndex)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                return reader.GetString(columnIndex);
            }
            return null;
        }

        /// <summary>
        /// NULL returns null for every column type before the switch, so an unknown type throws
        /// only for non-null values.
        /// </summary>
        public static object GetObject(this SQLiteDataReader reader, ColumnType columnType, int columnIndex)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                switch (columnType)
                {
                    case ColumnType.BlobText:
                        return GetBlobString(reader, columnIndex);
                    case ColumnType.Bool:
                        return reader.GetBoolean(columnIndex);
                    case ColumnType.DateTime:
                        return reader.GetDateTime(columnIndex);
                    case ColumnType.Guid:
                        return reader.GetGuid(columnIndex);
                    case ColumnType.Int:
                        return GetInteger(reader, columnIndex);
                    case ColumnType.Text:
                        return reader.GetString(columnIndex);
                    case ColumnType.Binary:
                        return GetBlobBinary(reader, columnIndex);
                    case ColumnType.Bitmap:
                        return GetBlobBitmap(reader, columnIndex);
                    default:
                        throw new ArgumentException("Unknown Column Type");
                }
            }
            return null;
        }

        /// <summary>
        /// NULL becomes 0, so a stored 0 and a NULL cannot be told apart here.
        /// </summary>
        public static int GetInteger(this SQLiteDataReader reader, int columnIndex)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                return reader.GetInt32(columnIndex);
            }
            return 0;
        }

        public static string GetStringEx(this SQLiteDataReader reader, int columnIndex)
        {
            if (!reader.IsDBNull(columnIndex))
            {
                return reader.GetString(columnIndex);
            }
            return null;
        }

        public static Bitmap GetBlobBitmap(this SQLiteDataReader reader, int columnIndex)
        {
            var buffer = new byte[1024];
            var stream = new MemoryStream();
            long dataIndex = 0;
            long bytesRead;
            do
            {
                // Each call reads at most 1024 bytes, starting at dataIndex within the blob.
                bytesRead = reader.GetBytes(columnIndex, dataIndex, buffer, 0, 1024);
                stream.Write(buffer, 0, (int)bytesRead);
                dataIndex += bytesRead;
            } while (bytesRead == 1024);

            // Rewinds so that Bitmap decodes from the first byte.
            stream.Seek(0, SeekOrigin.Begin);
            // An empty blob returns null instead of handing an empty stream to Bitmap.
            if (dataIndex <= 0)
            {
                return null;
            }
            return new Bitmap(stream);
        }
    }
}
