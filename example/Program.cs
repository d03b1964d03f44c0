// Decodes a made-up one-table reply and encodes one parameter set. The program plays the native
// library's part: it builds the reply in unmanaged memory, where the connection facade (not part
// of this code) would get it from the exchange.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALSANIX.ASTS.Client;
using RALSANIX.ASTS.Client.Meta;
using RALSANIX.ASTS.Client.Native;

var output = new Fields(
    new Field("SECCODE", FieldType.Char, 6, isKey: true),
    new Field("VOLUME", FieldType.Integer, 8),
    new Field("LAST", FieldType.Float, 8),
    new Field("TRADEDATE", FieldType.Date, 8));
var securities = new Message(output);

// the reply: table ref, row count, then rows of a field count (0: all), data length and texts
var payload = new MemoryStream();
var writer = new BinaryWriter(payload);
writer.Write(0);
writer.Write(3);
foreach (var row in new[] { "SBER  " + "00001500" + "03125000" + "20261214", "GAZP  " + "00000700" + "01287500" + "20261214",
                            "LKOH  " + "00000020" + "71205000" + "20261211" })
{
    writer.Write((byte) 0);
    writer.Write(row.Length);
    writer.Write(Parser.Encoding.GetBytes(row));
}

var bytes = payload.ToArray();
var native = Marshal.AllocHGlobal(4 + bytes.Length);
Marshal.WriteInt32(native, bytes.Length);
Marshal.Copy(bytes, 0, native + 4, bytes.Length);
try
{
    var rows = TableParser.Acquire(new Client(), securities, "", Unsafe.As<IntPtr, MteMsg>(ref native)).Load(new Printer());
    Console.WriteLine($"{rows} rows");
}
finally
{
    Marshal.FreeHGlobal(native);
}

var input = new Fields(new Field("SECCODE", FieldType.Char, 6), new Field("VOLUME", FieldType.Integer, 8));
var parameters = MteParameters.FromDictionary(input, new Dictionary<string, object> { { "SECCODE", "SBER" }, { "VOLUME", 100 } });
using (var text = new MteString(16))
{
    var builder = text.GetBuilder(16);
    parameters.Encode(input[0], 0, 0, builder);
    parameters.Encode(input[1], 0, 0, builder);
    Console.WriteLine($"parameters: \"{text}\"");
}

// prints each record's fields; prices come with 4 implied places
sealed class Printer : IBinder2, ITarget2, IRecord
{
    public ITarget2 Detect(Message source, string filter) => this;
    public void InitTableUpdate() { }
    public void DoneTableUpdate() { }
    public IRecord InitKeyRecord() => DummyTarget.Default; // the key pass is not printed
    public IRecord InitRecordUpdate(out bool isNew) { isNew = true; return this; }
    public void DoneRecordUpdate() => Console.WriteLine();
    public void SwitchOrderbook(string board, string paper) { }
    public void SetFieldValue(Field field, int? value) => Console.Write($"{field.Name}={value} ");
    public void SetFieldValue(Field field, long? value) => Console.Write($"{field.Name}={value} ");
    public void SetFieldValue(Field field, in StringValue value) => Console.Write($"{field.Name}={value.Get()} ");
    public void SetFieldValue(Field field, char value) => Console.Write($"{field.Name}={value} ");
    public void SetFieldValue(Field field, decimal? value) => Console.Write($"{field.Name}={value} ");
    public sbyte GetDecimals() => 4;
    public void SetDecimals(sbyte decimals) { }
}
