using System;
using FTM.Data.CommandDescription;

namespace FTM.Data.NextDB.Commands
{
    /// <summary>
    /// The history description builder of one manager type on one database.
    /// </summary>
    public class FtmHistoryCommandDescBuilder : IFtmHistoryCommandDescBuilder
    {
        public FtmHistoryCommandDescBuilder(Type managerType, IFtmDatabaseNext database)
        {
            ManagerType = managerType;
            Database = database;
        }

        public Type ManagerType { get; }

        public IFtmDatabaseNext Database { get; }
    }
}
