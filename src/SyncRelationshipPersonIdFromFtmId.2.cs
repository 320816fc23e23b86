using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "SYNC_RELATIONSHIP_PERSONID_FROM_FTMID", Arguments = 1)]
    public class SyncRelationshipPersonIdFromFtmId : SQLiteFunctionCompositeBase
    {
        public override object Invoke(object[] args)
        {
            if (args == null || args.Length != 1)
            {
                return null;
            }

            string compositeText = args[0] as string;
            if (String.IsNullOrWhiteSpace(compositeText))
            {
                return null;
            }

            // Position 0 holds the person number; "12_34_56" gives 12.
            long? value = base.GetItemFromComposite(compositeText, 0);

            // A non-numeric first part yields 0, while blank input yields NULL.
            return value ?? 0;
        }
    }
}
