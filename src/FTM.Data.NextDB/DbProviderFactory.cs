/*
 * Abstract factory a back end implements for tree files. Storage providers come from a file name,
 * and a data provider is built on such a storage with the open flag passed through; the same back
 * end also supplies analyzers, export providers and a file's format details.
 */
namespace FTM.Data.NextDB
{
    /// <summary>
    /// Back-end plug-in factory.
    /// </summary>
    public abstract class DbProviderFactory
    {
        public abstract bool CanOpen(string filename);
        public abstract IFtmDatabaseNext CreateDataProvider(IFtmFileDatabase storage, bool open);
        public abstract IFtmFileDatabase CreateStorageProvider(string filename);
        public abstract IFtmFileDatabase CreateReadonlyFastStorageProvider(string filename, bool singleThreadMode = true);
        public abstract IDbAnalyzer CreateAnalyzer(bool extended);
        public abstract IDataExportProvider CreateDataExportProvider(string filename);
        public abstract FileDescriptor GetFileDescriptor(string filename);
        public abstract FtmFileInfo GetFileInfo(string filename);
    }
}
