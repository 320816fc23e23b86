using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
    public interface IDataObjectProvider
    {
        /// <summary>
        /// The first row that matches the filter, whose ? marks take args in order, or null.
        /// </summary>
        IDbDataObject GetObjectByFilter(string filter, params object[] args);
    }
}
