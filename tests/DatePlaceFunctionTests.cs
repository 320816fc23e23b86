/*
 * Tests the date and place-name SQL functions on in-memory connections, using OpenMemory and
 * Scalar imported statically from SqlFunctionTests. It checks the year and modifier taken from
 * many date forms, that the sort keys rise in time order, and that the place key drops everything
 * after the name.
 */
using System.Linq;
using Xunit;
using static FTM.Data.DB.SQLite.Tests.SqlFunctionTests;

namespace FTM.Data.DB.SQLite.Tests
{
    public class DatePlaceFunctionTests
    {
        [Fact]
        public void YearAndModifierComeFromEachDateForm()
        {
            using (var connection = OpenMemory())
            {
                // Full, month-year and bare-year forms, with or without a qualifier, and in any
                // letter case, all give 1900.
                foreach (var text in new[] { "12 MAR 1900", "mar 1900", "1900", "Abt 12 Mar 1900", "BEF 1900", "AFT MAR 1900", "EST 1900", "CAL 1900" })
                {
                    Assert.Equal(1900L, Scalar(connection, "SELECT YEAR_FROM_DATE(@v)", text));
                }
                // The modifier codes run 0 for no qualifier, then 1 to 5 for ABT, BEF, AFT, EST
                // and CAL. Lowercase "bef" still gives 2.
                Assert.Equal(0L, Scalar(connection, "SELECT MODIFIER1_FROM_DATE(@v)", "12 MAR 1900"));
                Assert.Equal(1L, Scalar(connection, "SELECT MODIFIER1_FROM_DATE(@v)", "ABT 12 MAR 1900"));
                Assert.Equal(2L, Scalar(connection, "SELECT MODIFIER1_FROM_DATE(@v)", "bef 1900"));
                Assert.Equal(3L, Scalar(connection, "SELECT MODIFIER1_FROM_DATE(@v)", "AFT MAR 1900"));
                Assert.Equal(4L, Scalar(connection, "SELECT MODIFIER1_FROM_DATE(@v)", "EST 1900"));
                Assert.Equal(5L, Scalar(connection, "SELECT MODIFIER1_FROM_DATE(@v)", "CAL 1900"));

                // A yearless date, text that is no date and NULL have no year and no modifier.
                foreach (var text in new[] { "ABT 12 MAR", "hello", null })
                {
                    Assert.Equal(9999L, Scalar(connection, "SELECT YEAR_FROM_DATE(@v)", text));
                    Assert.Equal(0L, Scalar(connection, "SELECT MODIFIER1_FROM_DATE(@v)", text));
                }
            }
        }

        [Fact]
        public void SortKeysOrderDatesInTime()
        {
            // The list is already in the expected time order. On the same day, BEF comes before
            // the exact date and AFT after it. A month-only date follows an earlier full date. A
            // yearless date and non-date text sort last.
            var ordered = new[] { "1850", "BEF 1 JAN 1900", "1 JAN 1900", "AFT 1 JAN 1900", "FEB 1900", "12 MAR 1900", "2024", "12 MAR", "hello" };
            using (var connection = OpenMemory())
            {
                var keys = ordered.Select(text => (long)Scalar(connection, "SELECT SORT1_FROM_DATE(@v)", text)).ToList();
                // Comparing the keys with their own sorted copy proves they rise in list order.
                // The distinct count then proves no two keys are equal, so the order is strict.
                Assert.Equal(keys.OrderBy(key => key), keys);
                Assert.Equal(keys.Count, keys.Distinct().Count());
                // NULL gets the same key as "hello", the last item, so missing dates sort with
                // unparseable text at the end.
                Assert.Equal(keys.Last(), (long)Scalar(connection, "SELECT SORT1_FROM_DATE(NULL)"));
            }
        }

        [Fact]
        public void PlaceKeyIgnoresCodeAndCoordinates()
        {
            using (var connection = OpenMemory())
            {
                // A plain name is its own key. Anything after the first '|' is ignored, while a
                // different town name gives a different key.
                var key = Scalar(connection, "SELECT FTM_PLACENAMEKEY(@v)", "Boston, Massachusetts");
                Assert.Equal("Boston, Massachusetts", key);
                Assert.Equal(key, Scalar(connection, "SELECT FTM_PLACENAMEKEY(@v)", "Boston, Massachusetts|12|42.36|-71.06"));
                Assert.NotEqual(key, Scalar(connection, "SELECT FTM_PLACENAMEKEY(@v)", "Salem, Massachusetts|12"));
            }
        }
    }
}
