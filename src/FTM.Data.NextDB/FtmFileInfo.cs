/*
 * Declares a file information class that holds no members.
 */
namespace FTM.Data.NextDB
{
    public class FtmFileInfo
    {
    }
}
