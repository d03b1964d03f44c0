/*
 * Tests the table parsers on replies built in memory. Each test builds a NativeReply, passes its
 * ToNative result to TableParser.Acquire or MultiParser.Acquire, calls Load with a recording
 * binder, and then checks both the returned row count and the logged sequence of binder calls.
 * Quotes holds one field of each FieldType, and Trades is a small second message used only in the
 * two-table replies. Parser.AutoDetach is a static setting, so the one test that sets it to true
 * restores it to false in a finally block.
 */
using System;
using System.Collections.Generic;
using CodeGeneration;
using RALSANIX.ASTS.Client.Meta;
using RALSANIX.ASTS.Client.Native;
using Xunit;

namespace RALSANIX.ASTS.Client.Tests
{
    // one class, so that the static AutoDetach is not changed under a parallel test
    public class ParserTests
    {
        /// <summary>
        /// CODE is the only key field, so it is the one logged under "key" before each record;
        /// PRICE has two decimals, so "00092740" is logged as 927.40.
        /// </summary>
        private static readonly Message Quotes = new Message(new Fields(
            new Field("CODE", FieldType.Char, 4, isKey: true),
            new Field("SIDE", FieldType.Char, 1),
            new Field("NAME", FieldType.Char, 8),
            new Field("QTY", FieldType.Integer, 6),
            new Field("PRICE", FieldType.Fixed, 8, decimals: 2),
            new Field("LAST", FieldType.Float, 6),
            new Field("DATE", FieldType.Date, 8),
            new Field("TIME", FieldType.Time, 6),
            new Field("YIELD", FieldType.FloatPoint, 8),
            new Field("NOTE", FieldType.Memo, 6)));

        private static readonly Message Trades = new Message(new Fields(
            new Field("ID", FieldType.Integer, 4, isKey: true),
            new Field("BOARD", FieldType.Char, 4)));

        // two rows: every output field in order, then fields 0, 3 and 5 only, with a blank number
        private static NativeReply QuotesReply() => new NativeReply().Int(7).Int(2)
            .Row(new byte[0], "SBER", "B", "Сбер    ", "-00042", "00092740", "012345", "20181217", "101500", "  -1.250", "memo  ")
            .Row(new byte[] { 0, 3, 5 }, "GAZP", "      ", "000100");

        /// <summary>
        /// Traced from QuotesReply: spaces are cut from text, so "Сбер    " becomes "Сбер".
        /// "-00042" becomes long -42. "012345" in LAST becomes 12.345. The blank QTY of the second
        /// row is logged as an empty long, and that row reports only CODE, QTY and LAST.
        /// </summary>
        private static readonly string[] QuotesLog =
        {
            "table f", "init",
            "key", "CODE string SBER",
            "record", "CODE string SBER", "SIDE char B", "NAME string Сбер", "QTY long -42", "PRICE decimal 927.40",
            "LAST decimal 12.345", "DATE int 20181217", "TIME int 101500", "YIELD decimal -1.250", "NOTE string memo", "end",
            "key", "CODE string GAZP",
            "record", "CODE string GAZP", "QTY long ", "LAST decimal 0.100", "end",
            "done",
        };

        [Fact]
        public void OneTableReachesTheTargetKeysFirst()
        {
            using (var reply = QuotesReply())
            {
                var recorder = new Recorder();
                // Load returns the number of rows read, here 2.
                Assert.Equal(2, TableParser.Acquire(null, Quotes, "f", reply.ToNative()).Load(recorder));
                Assert.Equal(QuotesLog, recorder.Log);
            }
        }

        [Fact]
        public void RowsWithoutTargetAreSkippedAndCounted()
        {
            using (var reply = QuotesReply())
            {
                // When the recorder declines the source, only the table call is logged, with no
                // init, record or done calls.
                var recorder = new Recorder { Accepts = source => false };
                var parser = TableParser.Acquire(null, Quotes, "f", reply.ToNative());
                // Rows are still counted when the binder takes none of them.
                Assert.Equal(2, parser.Load(recorder));
                Assert.Equal(new[] { "table f" }, recorder.Log);
                // A null binder reads the same reply again and gives the same count.
                Assert.Equal(2, parser.Load((IBinder2) null));
            }
        }

        [Fact]
        public void EmptyShortAndBadReplies()
        {
            using (var empty = new NativeReply())
            {
                Assert.Equal(0, TableParser.Acquire(null, Quotes, "f", empty.ToNative()).Load(new Recorder()));
            }
            // A default MteMsg gives zero rows rather than an exception.
            Assert.Equal(0, MultiParser.Acquire(null, new[] { Quotes }, new[] { "f" }, default(MteMsg)).Load(new Recorder()));
            using (var reply = QuotesReply())
            {
                // With the reply cut by cut: 1, Load throws InvalidOperationException with the
                // message "Buffer overflow".
                var parser = TableParser.Acquire(null, Quotes, "f", reply.ToNative(cut: 1));
                Assert.Equal("Buffer overflow", Assert.Throws<InvalidOperationException>(() => parser.Load(new Recorder())).Message);
            }
            // The single row fills only field 3, QTY, an Integer, so the letter in "12A456" causes
            // the FormatException.
            using (var reply = new NativeReply().Int(7).Int(1).Row(new byte[] { 3 }, "12A456"))
            {
                Assert.Throws<FormatException>(() => TableParser.Acquire(null, Quotes, "f", reply.ToNative()).Load(new Recorder()));
            }
        }

        /// <summary>
        /// Two table blocks follow one another, each with its own row count: one Trades row and
        /// then two Quotes rows that fill only CODE.
        /// </summary>
        private static NativeReply TwoTables() => new NativeReply().Int(2)
            .Int(1).Int(1).Row(new byte[0], "0007", "TQBR")
            .Int(0).Int(2).Row(new byte[] { 0 }, "SBER").Row(new byte[] { 0 }, "GAZP");

        [Fact]
        public void SeveralTablesReachTheirSourcesAndFilters()
        {
            using (var reply = TwoTables())
            {
                var recorder = new Recorder();
                var parser = MultiParser.Acquire(null, new[] { Quotes, Trades }, new[] { "q", "t" }, reply.ToNative());
                // 3 is the sum of both blocks, 1 + 2. The log shows blocks handled in reply order,
                // so table t comes before table q, and "0007" reaches ID as long 7.
                Assert.Equal(3, parser.Load(recorder));
                Assert.Equal(new[]
                {
                    "table t", "init", "key", "ID long 7", "record", "ID long 7", "BOARD string TQBR", "end", "done",
                    "table q", "init",
                    "key", "CODE string SBER", "record", "CODE string SBER", "end",
                    "key", "CODE string GAZP", "record", "CODE string GAZP", "end", "done",
                }, recorder.Log);
            }
        }

        /// <summary>
        /// Older binder pair that gets values boxed as object. Detect returns a target only for
        /// Trades, so the Quotes rows reach it not at all.
        /// </summary>
        private sealed class LegacyRecorder : IBinder, ITarget
        {
            public readonly List<string> Log = new List<string>();

            public ITarget Detect(Message source) => source == Trades ? this : null;
            public void InitTableUpdate(Message source, string filter) => Log.Add("init " + filter);
            public void DoneTableUpdate(Message source, string filter) => Log.Add("done " + filter);
            public bool InitRecordUpdate(Message source, string filter) { Log.Add("record " + filter); return true; }
            public void DoneRecordUpdate(Message source, string filter) => Log.Add("end " + filter);
            public void SwitchOrderbook(Message source, string filter, string board, string paper) { }
            public int GetRecordDecimals() => 0;
            public void SetRecordDecimals(int decimals) { }
            public void SetKeyValue(Field field, object value) => Log.Add($"key {field.Name} {value.GetType().Name} {value}");
            public void SetFieldValue(Field field, object value) => Log.Add($"{field.Name} {value.GetType().Name} {value}");
        }

        [Fact]
        public void LegacyBinderGetsKeysAndBoxedValues()
        {
            using (var reply = TwoTables())
            {
                var legacy = new LegacyRecorder();
                var parser = MultiParser.Acquire(null, new[] { Quotes, Trades }, new[] { "q", "t" }, reply.ToNative());
                // The two Quotes rows that Detect turned away still count toward the 3.
                Assert.Equal(3, parser.Load(legacy));
                // Boxed types are Int64 for the Integer ID and String for the Char BOARD, and
                // every call carries the filter "t".
                Assert.Equal(new[] { "init t", "key ID Int64 7", "record t", "ID Int64 7", "BOARD String TQBR", "end t", "done t" }, legacy.Log);
            }
        }

        [Fact]
        public void DetachedParserOutlivesTheNativeMessage()
        {
            Parser parser;
            // The parser is acquired while AutoDetach is true, and the using block then disposes
            // the reply before Load is called.
            Parser.AutoDetach = true;
            try
            {
                using (var reply = QuotesReply())
                {
                    parser = TableParser.Acquire(null, Quotes, "f", reply.ToNative());
                }
            }
            finally
            {
                // Reset in finally so the static stays false for other tests even if Acquire
                // throws.
                Parser.AutoDetach = false;
            }

            var recorder = new Recorder();
            // The same log as the attached case shows the parser no longer needs the disposed
            // reply.
            Assert.Equal(2, parser.Load(recorder));
            Assert.Equal(QuotesLog, recorder.Log);
        }
    }
}
