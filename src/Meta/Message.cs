using RALSANIX.ASTS.Client.Native;

namespace RALSANIX.ASTS.Client.Meta
{
    /// <summary>
    /// A table's description; Output lists the fields a reply row may carry.
    /// </summary>
    public sealed class Message
    {
        public Fields Output { get; }

        public Message(Fields output)
        {
            Output = output;
        }
    }

    /// <summary>
    /// An ordered set of fields; each field's Index is its position here.
    /// </summary>
    public sealed class Fields
    {
        private readonly Field[] fields;

        /// <summary>
        /// One parameter set over these fields, reused by MteParameters.FromDictionary.
        /// </summary>
        internal readonly MteParameters legacyParameters;

        public Fields(params Field[] fields)
        {
            this.fields = fields;
            for (var i = 0; i < fields.Length; i++)
            {
                fields[i].Index = i;
            }

            legacyParameters = new MteParameters(this);
        }

        public int Count => fields.Length;

        public Field this[int index] => fields[index];
    }

    public enum FieldType
    {
        Char,
        Integer,
        Fixed,
        Float,
        Date,
        Time,
        FloatPoint,
        Memo
    }
}
