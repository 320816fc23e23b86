using System;

namespace FTM.Data.DF.Utils
{
    public static class PersonProfilesUtil
    {
        public static string ConstructMediaPath(long personId)
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }

        public static string GetPersonProfileFolder(string mediaFolder)
        {
            throw new NotImplementedException("issue 10: Media consolidation");
        }
    }
}
