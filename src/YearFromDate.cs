using System.Linq;
using System.Data.SQLite;
using MyFamily.Shared;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Query function to extract year from date string.
    /// </summary>
    [SQLiteFunction(Name = "YEAR_FROM_DATE", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class YearFromDate : SQLiteFunction
    {
        #region Methods

        /// <summary>
        /// Invoke method.
        /// </summary>
        /// <param name="args">Date string arguments.</param>
        /// <returns>Results.</returns>
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
                return null;
            // Non-string values, including numbers, are treated like NULL.
            string source = args[0] as string;
            if (source == null)
                return SDNDate.MaxYear;
            Date date = source.DecodeDate();
            if (date == null)
                return SDNDate.MaxYear;
            // Missing, undecodable and yearless dates all return the maximum year, so they group
            // together.
            return date.Year.HasValue ? date.Year.Value : SDNDate.MaxYear;
        }

        
        #endregion

    }
}
