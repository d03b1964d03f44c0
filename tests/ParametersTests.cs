/*
 * Checks how MteParameters turns set values into fixed-width request text. Each field encodes at
 * its Size, list values encode by group number, and the shared set from FromDictionary is cleared
 * between uses. The Encode helper writes the chosen fields in order into one native string and
 * returns its text.
 */
using System;
using System.Collections.Generic;
using RALSANIX.ASTS.Client.Meta;
using RALSANIX.ASTS.Client.Native;
using Xunit;

namespace RALSANIX.ASTS.Client.Tests
{
    public class ParametersTests
    {
        private static Fields Input() => new Fields(
            new Field("SECCODE", FieldType.Char, 6),
            new Field("QTY", FieldType.Integer, 6),
            new Field("PRICE", FieldType.Fixed, 8, decimals: 2),
            new Field("RATE", FieldType.Float, 6),
            new Field("DATE", FieldType.Date, 8),
            new Field("TIME", FieldType.Time, 6),
            new Field("YIELD", FieldType.FloatPoint, 8),
            new Field("NOTE", FieldType.Memo, 4),
            new Field("CLIENT", FieldType.Char, 4));

        private static string Encode(MteParameters parameters, Fields fields, int groupNo = 0, params int[] indexes)
        {
            using (var text = new MteString(256))
            {
                // The builder is asked for 256 characters, more than any test writes; the 3 passes
                // to every Encode call unchanged.
                var builder = text.GetBuilder(256);
                foreach (var i in indexes)
                {
                    parameters.Encode(fields[i], groupNo, 3, builder);
                }
                return text.ToString();
            }
        }

        [Fact]
        public void EveryTypeEncodesAtItsWidth()
        {
            var fields = Input();
            var parameters = new MteParameters(fields);
            // There are eight values for nine fields, so CLIENT stays unset and encodes as four
            // blanks at the end.
            var values = new object[] { "СБЕРБАНК", -42, 927.4m, 1.5m, new DateTime(2018, 12, 17), new TimeSpan(10, 15, 0), 1.25m, "long memo" };
            for (var i = 0; i < values.Length; i++)
            {
                parameters.Set(fields[i], values[i]);
            }

            // Traced: SECCODE is cut to 6 characters, and -42 gives '-', then 000, then 42. 927.4
            // with 2 places is 00092740, and 1.5 is 001500, three places as passed to Encode. The
            // date is yyyyMMdd, the time hhmmss, and 1.25 is right-aligned to 8. The memo is
            // written whole, past its Size of 4.
            Assert.Equal("СБЕРБА-000420009274000150020181217101500    1.25long memo    ",
                Encode(parameters, fields, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8));
        }

        [Fact]
        public void ListsEncodeByGroupNumber()
        {
            var fields = Input();
            var parameters = new MteParameters(fields);
            // A list encodes one element per group number; a null element, or a group past the
            // list's end, encodes as blanks.
            parameters.Set(fields[1], new List<long?> { 5, null });
            parameters.Set(fields[0], new List<string> { "ab", null, "cde" });
            parameters.Set(fields[8], new List<char> { 'X' });

            Assert.Equal("ab    000005X   ", Encode(parameters, fields, 0, 0, 1, 8));
            // Group 1 hits the null string, the null long and the end of the one-char list: 6, 6
            // and 4 blanks.
            Assert.Equal("                ", Encode(parameters, fields, 1, 0, 1, 8));
            Assert.Equal("cde         ", Encode(parameters, fields, 2, 0, 1));
            // The two-element QTY list gives 2, and the unset PRICE still counts as one group.
            Assert.Equal(2, parameters.GetGroupSize(fields[1]));
            Assert.Equal(1, parameters.GetGroupSize(fields[2]));
            // Five matches the two and three characters of the list's non-null strings.
            Assert.Equal(5, parameters.GetMemoSize(fields[0]));
        }

        [Fact]
        public void FromDictionaryClearsWhatTheNextOneLacks()
        {
            var fields = Input();
            var first = MteParameters.FromDictionary(fields, new Dictionary<string, object> { { "SECCODE", "SBER" }, { "QTY", 5 } });
            Assert.Equal("SBER  000005", Encode(first, fields, 0, 0, 1));

            // FromDictionary reuses the one set shared by these Fields, so SECCODE from the first
            // call must be cleared here, not carried over.
            var second = MteParameters.FromDictionary(fields, new Dictionary<string, object> { { "QTY", 7 } });
            Assert.Null(second.GetString(fields[0]));
            Assert.Equal("      000007", Encode(second, fields, 0, 0, 1));
            // An empty dictionary gives null rather than a set.
            Assert.Null(MteParameters.FromDictionary(fields, new Dictionary<string, object>()));
        }

        [Fact]
        public void BuilderHoldsTheLengthAskedForAndNoMore()
        {
            using (var text = new MteString(4))
            {
                // Asking for 5 grows the 4-byte string so that five characters fit.
                var builder = text.GetBuilder(5);
                builder.Append("12345");
                Assert.Equal("12345", text.ToString());
                builder = text.GetBuilder(4);
                // Ten characters are more than the 4 asked for; the append throws, and the text is
                // left empty.
                Assert.Throws<ArgumentException>(() => builder.Append('0', 10));
                Assert.Equal("", text.ToString());
            }
        }

        [Fact]
        public void GetStringAndReset()
        {
            var fields = Input();
            var parameters = new MteParameters(fields);
            parameters.Set(fields[1], 5L);
            // GetString works only for text values; a field holding an integer throws.
            Assert.Throws<InvalidOperationException>(() => parameters.GetString(fields[1]));

            parameters.Set(fields[0], "SBER");
            Assert.Equal("SBER", parameters.GetString(fields[0]));
            parameters.Reset();
            // A second Reset in a row must not throw.
            parameters.Reset();
            Assert.Null(parameters.GetString(fields[0]));
            // After Reset a field encodes as blanks at its width, as if it had never been set.
            Assert.Equal("      ", Encode(parameters, fields, 0, 0));
        }
    }
}
