using System.Collections.Generic;

namespace RALSANIX.ASTS.Client.Native
{
    /// <summary>
    /// A table's header in a reply (its ref and row count); the rows follow in Reader.
    /// </summary>
    internal sealed class MteTableReader
    {
        public MteMsgDataReader Reader { get; }

        /// <summary>
        /// The table's reference as the request named it; MultiParser indexes its sources by it.
        /// </summary>
        public int Ref { get; }

        public int NumOfRows { get; }

        private MteTableReader(MteMsgDataReader reader)
        {
            Reader = reader;
            Ref = reader.Read<int>();
            NumOfRows = reader.Read<int>();
        }

        public static MteTableReader ReadTable(MteMsgDataReader reader)
        {
            return new MteTableReader(reader);
        }

        /// <summary>
        /// A count of tables, then the tables; each header is read only after the rows of the one
        /// before it have been read or skipped.
        /// </summary>
        public static IEnumerable<MteTableReader> ReadTables(MteMsgDataReader reader)
        {
            var count = reader.Read<int>();
            for (var i = 0; i < count; i++)
            {
                yield return new MteTableReader(reader);
            }
        }
    }
}
