using System;
using FTM.Data.NextDB.Objects;

namespace FTM.Data.NextDB
{
    public static class NextDbUtil
    {
        /// <summary>
        /// The data tables of a tree: what CleanDatabase empties. FactType and Setting are not in it.
        /// </summary>
        public static IDbDataObjectMetaData[] DataObjects { get; } =
        {
            NextDbPerson.MetaData, NextDbFact.MetaData, NextDbRelationship.MetaData, NextDbChildRelationship.MetaData,
            NextDbPlace.MetaData, NextDbSource.MetaData, NextDbMasterSource.MetaData, NextDbRepository.MetaData,
            NextDbSourceLink.MetaData, NextDbMediaFile.MetaData, NextDbMediaLink.MetaData, NextDbNote.MetaData,
            NextDbWebLink.MetaData, NextDbTag.MetaData, NextDbTagLink.MetaData, NextDbPersonExternal.MetaData,
            NextDbPublication.MetaData, NextDbTask.MetaData, NextDbHistoryList.MetaData, NextDbDeleted.MetaData
        };

        public static IDbDataObjectMetaData Fact => NextDbFact.MetaData;

        public static IDbDataObjectMetaData Person => NextDbPerson.MetaData;

        public static IDbDataObjectMetaData Source => NextDbSource.MetaData;

        public static IDbDataObjectMetaData Relationship => NextDbRelationship.MetaData;

        public static IDbDataObjectMetaData MasterSource => NextDbMasterSource.MetaData;

        /// <summary>
        /// The key of tree files of key generation n. The served SQLite has no cipher, so tree files
        /// carry no key.
        /// </summary>
        public static string GetB(int n)
        {
            return null;
        }

        /// <summary>
        /// The key of tree files of a format version; none, as for GetB.
        /// </summary>
        public static string GetBForVersion(int fileVersion)
        {
            return null;
        }

        public static string PrepareDataSourceFilePath(this string filePath)
        {
            return filePath;
        }

        /// <summary>
        /// Rebuilds a damaged file where SQLite can; true when it is sound after.
        /// </summary>
        public static bool FixFile(string fileName, string password)
        {
            throw new NotImplementedException("issue 8: Repairing a tree");
        }
    }
}
