/*
 * Names one table column with its type; ToString returns only the name, so string concatenation
 * yields the column name.
 */
namespace FTM.Data.NextDB
{
    public class DbColumn
    {
        public DbColumn(string name, ColumnType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public ColumnType Type { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
