/*
 * Tests small helper classes one at a time: Scales lookups and argument checks, RequestsStore
 * order and key rules, Lang lookup by name, the ClientException message format, and
 * FieldsTargetProxy forwarding. Each test builds its own instances, and Lang is used only through
 * static members.
 */
using System;
using System.Collections.Generic;
using RALSANIX.ASTS.Client.Meta;
using Xunit;

namespace RALSANIX.ASTS.Client.Tests
{
    public class SmallClassesTests
    {
        [Fact]
        public void ScalesPerSecurityAndPerAsset()
        {
            var scales = new Scales();
            scales.Add("TQBR", "SBER", 2);
            // Adding the same board and security again replaces the scale, so Find returns 3.
            scales.Add("TQBR", "SBER", 3);
            // Per-asset scales are kept apart from per-security ones, so Find by asset gives 4.
            scales.Add("SBER", 4);

            Assert.True(scales.Find("TQBR", "SBER", out var scale));
            Assert.Equal(3, scale);
            Assert.True(scales.Find("SBER", out scale));
            Assert.Equal(4, scale);
            Assert.False(scales.Find("TQBR", "GAZP", out _));
            // An empty or null name is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => scales.Add("", "SBER", 1));
            Assert.Throws<ArgumentException>(() => scales.Add("TQBR", null, 1));
            Assert.Throws<ArgumentException>(() => scales.Add("", 1));
        }

        [Fact]
        public void RequestsKeepTheirOrder()
        {
            var store = new RequestsStore();
            Request first = new Request(), second = new Request();
            store.Add("b", first);
            // ToList follows insertion order, not key order, so "b" comes before "a".
            store.Add("a", second);

            Assert.Equal(new[] { first, second }, store.ToList());
            Assert.Same(second, store["a"]);
            // The indexer gives null for a missing key, while Remove on a missing key throws
            // KeyNotFoundException.
            Assert.Null(store["c"]);
            Assert.Throws<ArgumentException>(() => store.Add("a", new Request()));
            // The rejected duplicate leaves the count at 2.
            Assert.Equal(2, store.Count);
            Assert.Throws<KeyNotFoundException>(() => store.Remove("c"));
            store.Remove("b");
            Assert.Equal(new[] { second }, store.ToList());
        }

        [Fact]
        public void LangIsFoundByAnyName()
        {
            // One letter, mixed case and the full name all match; "de" matches no language.
            Assert.True(Lang.Find("r", out var lang));
            Assert.Same(Lang.Russian, lang);
            Assert.True(Lang.Find("En", out lang));
            Assert.Same(Lang.English, lang);
            Assert.True(Lang.Find("ukrainian", out lang));
            Assert.Same(Lang.Ukrainian, lang);
            Assert.False(Lang.Find("de", out _));
        }

        [Fact]
        public void ErrorCarriesItsCode()
        {
            var error = new ClientException(5, "text");
            // The message has the form "[code]:text".
            Assert.Equal("[5]:text", error.Message);
            Assert.Equal(5, error.Code);
        }

        [Fact]
        public void ProxyForwardsAndKeepsTheLastIntAndString()
        {
            var recorder = new Recorder();
            var proxy = new FieldsTargetProxy { Target = recorder };
            var field = new Field("F", FieldType.Char, 3);

            proxy.SetFieldValue(field, (int?) 5);
            var text = new StringValue(Parser.Encoding.GetBytes("abc").AsSpan());
            ((IRecord) proxy).SetFieldValue(field, in text);
            // Each call is forwarded to Target in order; the long call does not change Int32Value,
            // which stays 5.
            proxy.SetFieldValue(field, (long?) 6);

            Assert.Equal(5, proxy.Int32Value);
            Assert.Equal("abc", proxy.StringValue);
            Assert.Equal(new[] { "F int 5", "F string abc", "F long 6" }, recorder.Log);
        }
    }
}
