/*
 * Each getter returns the same literal every time; two literals differ from their property names:
 * VitalRecords holds a space and AlbumWALKTalkies reads "Talking Album".
 */
namespace FTM.Shared
{
    /// <summary>
    /// Names of the fixed media tags.
    /// </summary>
    public static class GlobalStrings
    {
        public static string Cemetery => "Cemetery";
        public static string Census => "Census";
        public static string Documents => "Documents";
        public static string Photos => "Photos";
        public static string Video => "Video";
        public static string Audio => "Audio";
        public static string VitalRecords => "Vital Records";
        public static string Other => "Other";
        public static string Stories => "Stories";
        public static string AlbumWALKTalkies => "Talking Album";
    }
}
