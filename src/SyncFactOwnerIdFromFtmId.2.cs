using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "SYNC_FACT_OWNERID_FROM_FTMID", Arguments = 1)]
    public class SyncFactOwnerIdFromFtmId : SQLiteFunctionCompositeBase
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

            // Position 2 holds the fact owner; "12_34_56" gives 56.
            long? value = base.GetItemFromComposite(compositeText, 2);

            // A missing or unreadable part yields 0, while blank input yields NULL.
            return value ?? 0;
        }
    }
}
