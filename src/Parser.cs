using System;
using System.Text;
using CodeGeneration;
using RALSANIX.ASTS.Client.Meta;
using RALSANIX.ASTS.Client.Native;

namespace RALSANIX.ASTS.Client
{
    #region Класс Parser

    /// <summary>
    /// Base of the reply parsers: decodes the rows of a native reply into the caller's targets.
    /// </summary>
    public abstract class Parser
    {
        #region Инициализация

        /// <summary>
        /// The code page of the replies' and requests' text (Windows-1251).
        /// </summary>
        public static Encoding Encoding { get; } = CreateEncoding();

        /// <summary>
        /// When set, Acquire hands out a detached parser that outlives the native message.
        /// </summary>
        public static bool AutoDetach { get; set; }

        protected readonly Client client;

        private readonly MteMsg msg;

        /// <summary>
        /// The payload copied by Detach; null while the parser reads the native message.
        /// </summary>
        private byte[] detached;

        private readonly FieldIndex fieldIndex = new FieldIndex();

        internal Parser(Client client, MteMsg msg)
        {
            this.client = client;
            this.msg = msg;
        }

        private static Encoding CreateEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251);
        }

        #endregion // Инициализация

        #region Обобщённые члены

        public abstract bool IsEmpty { get; }

        protected abstract Parser CreateCopy();

        protected abstract int Parse(IBinder2 binder);

        #endregion // Обобщённые члены

        #region Открытые методы

        /// <summary>
        /// The payload's length in bytes.
        /// </summary>
        public int Length => detached?.Length ?? msg.Length;

        /// <summary>
        /// Loads the reply into the targets that binder detects; a null binder ignores the rows.
        /// Returns the number of rows read.
        /// </summary>
        public int Load(IBinder2 binder)
        {
            return IsEmpty ? 0 : Parse(binder ?? DummyTarget.Default);
        }

        public int Load(IBinder binder)
        {
            return Load(binder != null ? new LegacyBinderWrapper(binder) : null);
        }

        /// <summary>
        /// A copy that reads the payload from managed memory, so it stays usable after the native
        /// message is freed.
        /// </summary>
        public Parser Detach()
        {
            var copy = CreateCopy();
            copy.detached = detached ?? msg.RawData;
            return copy;
        }

        #endregion // Открытые методы

        #region Разбор строк

        internal MteMsgDataReader GetDataReader()
        {
            return detached != null ? new BufferMteMsgDataReader(detached) : msg.GetReader();
        }

        /// <summary>
        /// Reads the table's rows into target: the key fields to the record from InitKeyRecord,
        /// then every present field to the record from InitRecordUpdate. A null target skips them.
        /// </summary>
        private protected void Parse(MteTableReader table, Message source, ITarget2 target)
        {
            var reader = table.Reader;
            if (target == null)
            {
                for (var i = 0; i < table.NumOfRows; i++)
                {
                    MteRow.Skip(reader);
                }
                return;
            }

            var output = source.Output;
            target.InitTableUpdate();
            for (var i = 0; i < table.NumOfRows; i++)
            {
                var row = MteRow.Read(reader);
                fieldIndex.Prepare(source, row.FieldNumber);
                var data = row.GetDataReader();

                var key = target.InitKeyRecord();
                for (var j = 0; j < fieldIndex.Length; j++)
                {
                    var field = output[fieldIndex[j]];
                    if (field.IsKey)
                        SetValue(key, field, data.Read(field.Size));
                    else
                        data.Skip(field.Size);
                }

                data.Reset();
                var record = target.InitRecordUpdate(out _);
                for (var j = 0; j < fieldIndex.Length; j++)
                {
                    var field = output[fieldIndex[j]];
                    SetValue(record, field, data.Read(field.Size));
                }
                target.DoneRecordUpdate();
            }
            target.DoneTableUpdate();
        }

        private static unsafe void SetValue(IRecord record, Field field, Span<byte> text)
        {
            switch (field.Type)
            {
                case FieldType.Char when field.Size == 1:
                    char ch;
                    fixed (byte* p = &text.GetPinnableReference())
                    {
                        Encoding.GetChars(p, 1, &ch, 1);
                    }
                    record.SetFieldValue(field, ch);
                    break;
                case FieldType.Char:
                case FieldType.Memo:
                    var length = text.Length;
                    while (length > 0 && text[length - 1] == ' ')
                    {
                        length--;
                    }
                    var value = new StringValue(text.Slice(0, length));
                    record.SetFieldValue(field, in value);
                    break;
                case FieldType.Integer:
                    record.SetFieldValue(field, ParseNumber(text, out var number, out _) ? number : (long?) null);
                    break;
                case FieldType.Date:
                case FieldType.Time:
                    record.SetFieldValue(field, ParseNumber(text, out number, out _) ? (int) number : (int?) null);
                    break;
                case FieldType.Fixed:
                    record.SetFieldValue(field, ParseDecimal(text, field.Decimals));
                    break;
                case FieldType.Float:
                    record.SetFieldValue(field, ParseDecimal(text, record.GetDecimals()));
                    break;
                case FieldType.FloatPoint:
                    record.SetFieldValue(field, ParseDecimal(text, 0));
                    break;
            }
        }

        /// <summary>
        /// The number in text, read as an integer with implied decimal places added to those after
        /// its '.'; blank text gives null.
        /// </summary>
        private static decimal? ParseDecimal(in Span<byte> text, int decimals)
        {
            if (!ParseNumber(text, out var mantissa, out var scale))
            {
                return null;
            }

            var magnitude = (ulong) Math.Abs(mantissa);
            return new decimal((int) magnitude, (int) (magnitude >> 32), 0, mantissa < 0, (byte) (scale + decimals));
        }

        /// <summary>
        /// Reads blanks, an optional '-', digits with at most one '.', and blanks; gives the digits
        /// as one integer and the count of digits after the '.'. Blank text gives false.
        /// </summary>
        private static bool ParseNumber(in Span<byte> text, out long mantissa, out int scale)
        {
            mantissa = 0;
            scale = 0;
            int start = 0, end = text.Length;
            while (start < end && text[start] == ' ')
            {
                start++;
            }
            while (end > start && text[end - 1] == ' ')
            {
                end--;
            }
            if (start == end)
            {
                return false;
            }

            var negative = text[start] == '-';
            var point = -1;
            for (var i = negative ? start + 1 : start; i < end; i++)
            {
                var ch = text[i];
                if (ch == '.' && point < 0)
                {
                    point = i;
                }
                else if (ch >= '0' && ch <= '9')
                {
                    mantissa = mantissa * 10 + (ch - '0');
                }
                else
                {
                    throw new FormatException("Not a number: " + Utils.GetString(text));
                }
            }

            if (point >= 0)
            {
                scale = end - point - 1;
            }
            if (negative)
            {
                mantissa = -mantissa;
            }
            return true;
        }

        #endregion // Разбор строк
    } // class Parser

    #endregion // Класс Parser
} // RALSANIX.ASTS.Client
