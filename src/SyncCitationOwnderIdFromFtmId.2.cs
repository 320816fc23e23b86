using System;
using System.Data.SQLite;

namespace FTM.Data.DB.SQLite
{
    [SQLiteFunction(FuncType = FunctionType.Scalar, Name = "SYNC_CITATION_OWNERID_FROM_FTMID", Arguments = 1)]
    public class SyncCitationOwnderIdFromFtmId : SQLiteFunctionCompositeBase
    {
        public override object Invoke(object[] args)
        {
            if(args == null || args.Length != 1)
            {
                return null;
            }

            string compositeText = args[0] as string;
            if (String.IsNullOrWhiteSpace(compositeText))
            {
                return null;
            }

            // Position 1 holds the citation owner; "12_34_56" gives 34.
            long? value = base.GetItemFromComposite(compositeText, 1);

            // Blank input yields SQL NULL, but present text with a missing or non-numeric part
            // yields 0.
            return value ?? 0;
        }
    }
}
