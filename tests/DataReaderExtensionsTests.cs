/*
 * Checks that the GetObject extension on a data reader turns each ColumnType into the expected
 * .NET value. The test builds an in-memory SQLite table with one row that holds an integer, text,
 * a boolean, a date, a GUID, random bytes, a PNG image and a NULL, and reads each column back
 * under its matching type.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using FTM.Data;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class DataReaderExtensionsTests
    {
        [Fact]
        public void GetObjectReadsEveryColumnType()
        {
            byte[] png;
            // A 3×2 PNG with one red pixel lets the Bitmap read be checked by its size and by that
            // pixel's color.
            using (var bitmap = new Bitmap(3, 2))
            using (var stream = new MemoryStream())
            {
                bitmap.SetPixel(1, 1, Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            var guid = Guid.NewGuid();
            var date = new DateTime(2020, 5, 17, 10, 30, 0, DateTimeKind.Utc);
            var binary = new byte[2500];
            // The fixed seed 1 makes the 2500 bytes the same on every run.
            new Random(1).NextBytes(binary);

            // The connection stores DateTime values as Unix epoch seconds in UTC. The value read
            // back is passed through ToUniversalTime, so the assert holds whatever kind GetObject
            // returns.
            using (var connection = new SQLiteConnection("Data Source=:memory:;DateTimeFormat=UnixEpoch;DateTimeKind=Utc"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE T (I INTEGER, S TEXT, B BOOLEAN, D DATETIME, G GUID, X BLOB, P BLOB, N TEXT);" +
                                          "INSERT INTO T VALUES (42, 'text', 1, @d, @g, @x, @p, NULL)";
                    command.Parameters.Add("@d", DbType.DateTime).Value = date;
                    command.Parameters.Add("@g", DbType.Guid).Value = guid;
                    command.Parameters.Add("@x", DbType.Binary).Value = binary;
                    command.Parameters.Add("@p", DbType.Binary).Value = png;
                    command.ExecuteNonQuery();

                    command.CommandText = "SELECT * FROM T";
                    using (var reader = command.ExecuteReader())
                    {
                        Assert.True(reader.Read());
                        // Assert.Equal compares boxed objects here, so the 42 must come back as an
                        // int and not a long, and the true at column 2 must come back as a bool.
                        Assert.Equal(42, reader.GetObject(ColumnType.Int, 0));
                        Assert.Equal("text", reader.GetObject(ColumnType.Text, 1));
                        // BlobText reads a TEXT column and yields the same string that Text gives.
                        Assert.Equal("text", reader.GetObject(ColumnType.BlobText, 1));
                        Assert.Equal(true, reader.GetObject(ColumnType.Bool, 2));
                        Assert.Equal(date, ((DateTime)reader.GetObject(ColumnType.DateTime, 3)).ToUniversalTime());
                        Assert.Equal(guid, reader.GetObject(ColumnType.Guid, 4));
                        Assert.Equal(binary, reader.GetObject(ColumnType.Binary, 5));
                        var bitmap = (Bitmap)reader.GetObject(ColumnType.Bitmap, 6);
                        Assert.Equal(new Size(3, 2), bitmap.Size);
                        Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
                        // Column N is NULL, and both Int and Bitmap return null for it rather than
                        // throwing.
                        Assert.Null(reader.GetObject(ColumnType.Int, 7));
                        Assert.Null(reader.GetObject(ColumnType.Bitmap, 7));
                    }
                }
            }
        }
    }
}
