using MyFamily.Shared;
using FTM.Data.DF;
using System;
using System.Data.SQLite;
using MyFamily.Shared.Interfaces;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Convert date string into date modifier
    /// </summary>
    [SQLiteFunction(Name = "MODIFIER1_FROM_DATE", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class Modifier1FromDateConverter : SQLiteFunction
    {
        #region Methods

        /// <summary>
        /// Invoke method.
        /// </summary>
        /// <param name="args">Source string date.</param>
        /// <returns>Date modifier int</returns>
        public override object Invoke(object[] args)
        {
            // A missing argument or more than one argument yields NULL instead of a modifier.
            if (args == null || args.Length != 1)
                return null;
            int result = 0;
            // A NULL or empty argument yields 0 rather than NULL, so the result is always an
            // integer.
            string sourceString = args[0] != null ? args[0].ToString() : null;
            if (!String.IsNullOrEmpty(sourceString))
            {
                // The modifier is read only when the string decodes to a date with a year;
                // text that is no date and yearless dates give 0.
                if (DateExtensions.DecodeDate(sourceString)?.Year.HasValue == true)
                    result = sourceString.GetDateModifier1();
                else
                    result = 0;
            }
            else
                result = 0;
            return result;
        }

        #endregion
    }
}
