/*
 * Provides the shared helpers OpenMemory and Scalar that the other function tests reuse, and tests
 * TRIM_UNICODE and the sync functions that pick numbers out of underscore-separated ids. Each test
 * opens its own in-memory database and checks each function's result for good input, for missing
 * or non-numeric parts, and for values that are not text.
 */
using System;
using System.Data.SQLite;
using FTM.Data.DB.SQLite;
using Xunit;

namespace FTM.Data.DB.SQLite.Tests
{
    public class SqlFunctionTests
    {
        /// <summary>
        /// Each call returns a new, empty, open in-memory database, and the caller owns it and
        /// disposes it.
        /// </summary>
        internal static SQLiteConnection OpenMemory()
        {
            // The library's [SQLiteFunction] classes are registered from the loaded assemblies.
            typeof(TrimFunction).Assembly.GetTypes();
            var connection = new SQLiteConnection("Data Source=:memory:");
            connection.Open();
            return connection;
        }

        internal static object Scalar(SQLiteConnection connection, string sql, object value = null)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@v", value);
                var result = command.ExecuteScalar();
                return result is DBNull ? null : result;
            }
        }

        [Fact]
        public void TrimUnicodeTrimsTextAndGivesNullForOtherValues()
        {
            using (var connection = OpenMemory())
            {
                // The no-break space at the start and the em space at the end are both trimmed,
                // not only ASCII spaces.
                Assert.Equal("Smith", Scalar(connection, "SELECT TRIM_UNICODE(@v)", "\u00a0 Smith\u2003"));
                // An integer argument gives NULL instead of being turned into text.
                Assert.Null(Scalar(connection, "SELECT TRIM_UNICODE(12)"));
                Assert.Null(Scalar(connection, "SELECT TRIM_UNICODE(NULL)"));
            }
        }

        [Fact]
        public void SyncFunctionsPickTheirPartOfCompositeIds()
        {
            using (var connection = OpenMemory())
            {
                // In "12_34_56" the person id is the first part, the citation owner the second and
                // the fact owner the third. The relationship owner needs a fourth part, as in
                // "12_34_56_78", which gives 78.
                Assert.Equal(12L, Scalar(connection, "SELECT SYNC_RELATIONSHIP_PERSONID_FROM_FTMID(@v)", "12_34_56"));
                Assert.Equal(34L, Scalar(connection, "SELECT SYNC_CITATION_OWNERID_FROM_FTMID(@v)", "12_34_56"));
                Assert.Equal(56L, Scalar(connection, "SELECT SYNC_FACT_OWNERID_FROM_FTMID(@v)", "12_34_56"));
                Assert.Equal(78L, Scalar(connection, "SELECT SYNC_RELATIONSHIP_OWNERID_FROM_FTMID(@v)", "12_34_56_78"));

                // A missing part gives NULL for the relationship owner and 0 for the others.
                Assert.Null(Scalar(connection, "SELECT SYNC_RELATIONSHIP_OWNERID_FROM_FTMID(@v)", "12_34_56"));
                Assert.Equal(0L, Scalar(connection, "SELECT SYNC_FACT_OWNERID_FROM_FTMID(@v)", "12_34"));
                // A part that is no number counts as missing.
                Assert.Equal(0L, Scalar(connection, "SELECT SYNC_RELATIONSHIP_PERSONID_FROM_FTMID(@v)", "a_b"));
                Assert.Equal(0L, Scalar(connection, "SELECT SYNC_CITATION_OWNERID_FROM_FTMID(@v)", "a_b"));

                // Blank text and values that are no text give NULL.
                foreach (var name in new[] { "SYNC_RELATIONSHIP_PERSONID_FROM_FTMID", "SYNC_CITATION_OWNERID_FROM_FTMID",
                                             "SYNC_FACT_OWNERID_FROM_FTMID", "SYNC_RELATIONSHIP_OWNERID_FROM_FTMID" })
                {
                    // Whitespace-only text gives NULL, and so does an integer argument.
                    Assert.Null(Scalar(connection, "SELECT " + name + "(@v)", "  "));
                    Assert.Null(Scalar(connection, "SELECT " + name + "(12)"));
                }
            }
        }
    }
}
