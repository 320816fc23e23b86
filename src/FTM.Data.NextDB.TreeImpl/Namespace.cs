// Only imported by the back end's files; it holds no type here.
namespace FTM.Data.NextDB.TreeImpl
{
}
