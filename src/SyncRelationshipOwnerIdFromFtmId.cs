/*
 * Registers SYNC_RELATIONSHIP_OWNERID_FROM_FTMID, a scalar function that returns the fourth
 * underscore-separated number (index 3) of its text argument, so "1_2_3_4" gives 4.
 */
using System;
using System.Linq;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Query function to extract OwnerId from XRefFTMId 
    /// </summary>
    [SQLiteFunction(Name = "SYNC_RELATIONSHIP_OWNERID_FROM_FTMID", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class SyncRelationshipOwnerIdFromFtmId : SQLiteFunctionCompositeBase
    {
        #region Methods

        /// <summary>
        /// Invoke method.
        /// </summary>
        /// <param name="args">XRefFTMId string.</param>
        /// <returns>OwnerId.</returns>
        public override object Invoke(object[] args)
        {
            long? result;

            if (args == null || args.Length != 1 || !((args[0] is String)))
                return null;
            string argsVal = args[0] as String;
            if (string.IsNullOrWhiteSpace(argsVal))
                return null;
            // The nullable result is returned as is, so a missing or non-numeric fourth part gives
            // NULL here rather than 0.
            result = GetItemFromComposite(argsVal, 3);
            return result;
        }

        #endregion
    }
}
