using System;
using System.IO;

namespace FTM.Data.DF.Utils
{
    /// <summary>
    /// The cropped profile pictures of people, kept under the user's local application data.
    /// </summary>
    public static class PersonProfilesUtil
    {
        public static string ConstructMediaPath(long personId)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(GetPersonProfileFolder(folder), personId + ".jpg");
        }

        public static string GetPersonProfileFolder(string mediaFolder)
        {
            return Path.Combine(mediaFolder, "PersonProfiles");
        }
    }
}
