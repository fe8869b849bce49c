/*
 * Column types a field can have, and a Mapping entry that sets one.
 */
namespace Obrevik.DataServer.Core.Options
{
    public enum ColumnType
    {
        String,
        Number,
        Date
    }

    public class MappingObject
    {
        public ColumnType Type { get; set; }
    }
}
