/*
 * Creates a history description builder keyed by the type argument and the given database.
 */
using FTM.Data.CommandDescription;

namespace FTM.Data.NextDB.Commands
{
    public static class BuilderFactory
    {
        public static IFtmHistoryCommandDescBuilder CreateBuilderForManager<T>(IFtmDatabaseNext database)
        {
            return new FtmHistoryCommandDescBuilder(typeof(T), database);
        }
    }
}
