using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "SYNC_RELATIONSHIP_OWNERID_FROM_FTMID", Arguments = 1)]
    public class SyncRelationshipOwnerIdFromFtmId : SQLiteFunctionCompositeBase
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

            // Position 3 holds the relationship owner; "12_34_56" has no fourth part, so the
            // result is NULL.
            long? value = base.GetItemFromComposite(compositeText, 3);

            // Unlike the sibling functions, a missing or unreadable part yields NULL here rather
            // than 0.
            return value ?? (long?)null;
        }
    }
}
