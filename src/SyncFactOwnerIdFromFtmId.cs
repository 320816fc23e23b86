/*
 * Registers SYNC_FACT_OWNERID_FROM_FTMID, a scalar function that returns the third
 * underscore-separated number (index 2) of its text argument, so "7_42_3" gives 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Query function to extract OwnerId from XRefFTMId 
    /// </summary>
    [SQLiteFunction(Name = "SYNC_FACT_OWNERID_FROM_FTMID", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class SyncFactOwnerIdFromFtmId : SQLiteFunctionCompositeBase
    {
        #region Methods

        /// <summary>
        /// Invoke method.
        /// </summary>
        /// <param name="args">XRefFTMId string.</param>
        /// <returns>OwnerId.</returns>
        public override object Invoke(object[] args)
        {
            long result;

            if (args == null || args.Length != 1 || !((args[0] is String)))
                return null;
            string argsVal = args[0] as String;
            if (string.IsNullOrWhiteSpace(argsVal))
                return null;
            // Non-string or blank arguments give SQL NULL, but a string whose third part is
            // missing or not numeric gives 0 through GetValueOrDefault.
            result = GetItemFromComposite(argsVal, 2).GetValueOrDefault();
            return result;
        }

        #endregion
    }
}
