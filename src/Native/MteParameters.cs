/*
 * Holds one typed value per field, indexed by Field.Index, and encodes those values as text into
 * an MteStringBuilder. Each slot pairs a ValueType tag with an overlapping Value union. Strings
 * and lists are held through GCHandles, so Reset, Dispose or the finalizer must free them. Every
 * Set overload resets the slot first, then stores and tags it. Encode, GetGroupSize, GetMemoSize
 * and GetString read the slot according to its tag, and for a list value one Encode call writes
 * the single element chosen by groupNo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using RALSANIX.ASTS.Client.Annotations;
using RALSANIX.ASTS.Client.Meta;

namespace RALSANIX.ASTS.Client.Native
   {
       [SuppressMessage("Usage", "CA2213: Disposable fields should be disposed", Justification = "False positive")]
       public class MteParameters : IDisposable
       {
           /// <summary>
           /// One tag per slot names the live member of the matching Value; Empty means nothing is
           /// set.
           /// </summary>
           private readonly ValueType[] valueTypes;
   
           /// <summary>
           /// Parallel to valueTypes; both arrays are sized by the field count and never resized.
           /// </summary>
           private readonly Value[] values;
   
           /// <summary>
           /// Slots start out empty because the default enum value is Empty.
           /// </summary>
           public MteParameters(Fields fields)
           {
               values = new Value[fields.Count];
               valueTypes = new ValueType[fields.Count];
           }
   
           [SuppressMessage("ReSharper", "CA2213: Disposable fields should be disposed")]
           internal static MteParameters FromDictionary(Fields fields, IDictionary<string, object> dict)
           {
               // A null or empty dictionary yields null, not an empty instance.
               if (dict == null || dict.Count == 0)
               {
                   return null;
               }
   
               // Reuses the instance stored on fields, so each call overwrites the values of the
               // previous call; a field missing from dict is reset so no earlier value survives.
               var result = fields.legacyParameters;
               for (var i = 0; i < fields.Count; i++)
               {
                   var field = fields[i];
                   // Lookup is by field name; keys that match no field are ignored because the
                   // loop runs over fields only.
                   if (!dict.TryGetValue(field.Name, out var value))
                   {
                       result.Reset(field);
                       continue;
                   }
   
                   result.Set(field, value);
               }
   
               return result;
           }
   
           /// <summary>
           /// Frees any GCHandles still held when Dispose was never called.
           /// </summary>
           ~MteParameters() => Reset();
   
           public void Dispose()
           {
               Reset();
               GC.SuppressFinalize(this);
           }
   
           /// <summary>
           /// The stored type follows the field's type, not the value's runtime type; for example
           /// an Integer field given "42" stores 42L through Convert.ToInt64, and a Fixed field
           /// given 3 stores 3m. Null clears the slot, and conversion errors from Convert
           /// propagate.
           /// </summary>
           public void Set([NotNull] Field field, object value)
           {
               if (value == null)
               {
                   Reset(field);
               }
               else
               {
                   switch (field.Type)
                   {
                       case FieldType.Integer:
                           Set(field, Convert.ToInt64(value));
                           break;
                       case FieldType.Fixed:
                       case FieldType.Float:
                       case FieldType.FloatPoint:
                           Set(field, Convert.ToDecimal(value));
                           break;
                       case FieldType.Date:
                       case FieldType.Time:
                           // Date and Time fields keep a DateTime or a TimeSpan as given; any
                           // other value is stored as a long.
                           if (value is DateTime dt)
                           {
                               Set(field, dt);
                               break;
                           }
   
                           if (value is TimeSpan time)
                           {
                               Set(field, time);
                               break;
                           }
   
                           Set(field, Convert.ToInt64(value));
                           break;
                       // Every other field type stores the value's string form.
                       default:
                           Set(field, value.ToString());
                           break;
                   }
               }
           }
   
           public void Set([NotNull] Field field, char value)
           {
               // Reset runs first, so a handle held by an earlier string or list value is freed
               // before the union is overwritten.
               Reset(field);
               valueTypes[field.Index] = ValueType.Char;
               values[field.Index].Char = value;
           }
   
           public void Set([NotNull] Field field, DateTime value)
           {
               Reset(field);
               valueTypes[field.Index] = ValueType.DateTime;
               values[field.Index].DateTime = value;
           }
   
           public void Set([NotNull] Field field, TimeSpan value)
           {
               Reset(field);
               valueTypes[field.Index] = ValueType.TimeSpan;
               values[field.Index].TimeSpan = value;
           }
   
           public void Set([NotNull] Field field, long value)
           {
               Reset(field);
               valueTypes[field.Index] = ValueType.Long;
               values[field.Index].Long = value;
           }
   
           public void Set([NotNull] Field field, decimal value)
           {
               Reset(field);
               valueTypes[field.Index] = ValueType.Decimal;
               values[field.Index].Decimal = value;
           }
   
           public void Set([NotNull] Field field, string value)
           {
               Set(field, ValueType.String, value);
           }
   
           #region List set methods
   
           /// <summary>
           /// The list overloads tag the element type plus VarGroup. The nullable and non-nullable
           /// overloads share a tag, so encoding checks which list type the handle holds.
           /// </summary>
           public void Set([NotNull] Field field, IList<char> collection)
           {
               Set(field, ValueType.Char | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<char?> collection)
           {
               Set(field, ValueType.Char | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<long> collection)
           {
               Set(field, ValueType.Long | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<long?> collection)
           {
               Set(field, ValueType.Long | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<decimal> collection)
           {
               Set(field, ValueType.Decimal | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<decimal?> collection)
           {
               Set(field, ValueType.Decimal | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<DateTime> collection)
           {
               Set(field, ValueType.DateTime | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<DateTime?> collection)
           {
               Set(field, ValueType.DateTime | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<TimeSpan> collection)
           {
               Set(field, ValueType.TimeSpan | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<TimeSpan?> collection)
           {
               Set(field, ValueType.TimeSpan | ValueType.VarGroup, collection);
           }
   
           public void Set([NotNull] Field field, IList<string> collection)
           {
               Set(field, ValueType.String | ValueType.VarGroup, collection);
           }
   
           #endregion
   
           /// <summary>
           /// Keeps obj alive through a GCHandle because the union cannot hold an object reference
           /// overlapping value fields; a null obj leaves the slot Empty.
           /// </summary>
           private void Set([NotNull] Field field, ValueType valueType, [CanBeNull] object obj)
           {
               Reset(field);
               if (obj == null)
               {
                   return;
               }
   
               valueTypes[field.Index] = valueType;
   
               values[field.Index].Handle = GCHandle.Alloc(obj);
           }
   
           public void Reset([NotNull] Field field)
           {
               Reset(field.Index);
           }
   
           /// <summary>
           /// Clears every slot and frees all handles.
           /// </summary>
           public void Reset()
           {
               for (var i = 0; i < values.Length; i++)
               {
                   Reset(i);
               }
           }
   
           private void Reset(int index)
           {
               var valueType = valueTypes[index];
   
               if (valueType == ValueType.Empty)
               {
                   return;
               }
   
               // Every list value lives in the handle, just as a string does, so cleanup treats it
               // as String; for example Long | VarGroup = 66 goes to the String case.
               if ((valueType & ValueType.VarGroup) != 0)
               {
                   valueType = ValueType.String;
               }
   
               switch (valueType)
               {
                   case ValueType.String:
                       if (values[index].Handle.IsAllocated)
                       {
                           values[index].Handle.Free();
                           values[index].Handle = default;
                       }
   
                       break;
                   case ValueType.Char:
                   case ValueType.Long:
                   case ValueType.Decimal:
                   case ValueType.DateTime:
                   case ValueType.TimeSpan:
                       // Zeroing the whole union clears whichever member was set.
                       values[index] = default;
                       break;
                   default:
                       // Any other combination of tags is rejected.
                       throw new ArgumentOutOfRangeException();
               }
   
               // The tag is cleared last, only after the value is released.
               valueTypes[index] = ValueType.Empty;
           }
   
           /// <summary>
           /// Writes one field's text to target. groupNo selects the element of a list value and is
           /// ignored otherwise, and scale is used only for decimals. An Empty slot writes the
           /// field's empty form.
           /// </summary>
           internal void Encode(Field field, int groupNo, sbyte scale, MteStringBuilder target)
           {
               var valueType = valueTypes[field.Index];
               if ((valueType & ValueType.VarGroup) != 0)
               {
                   EncodeGroupValue(field, groupNo, scale, target);
                   return;
               }
   
               ref var value = ref values[field.Index];
               switch (valueType)
               {
                   case ValueType.Empty:
                       field.FormatEmpty(target);
                       break;
                   case ValueType.Long:
                       field.FormatPlain(target, value.Long);
                       break;
                   case ValueType.Decimal:
                       field.Format(target, value.Decimal, scale);
                       break;
                   case ValueType.Char:
                       EncodeChar(field, value.Char, target);
                       break;
                   case ValueType.DateTime:
                       field.Format(target, value.DateTime);
                       break;
                   case ValueType.TimeSpan:
                       field.Format(target, value.TimeSpan);
                       break;
                   case ValueType.String:
                       var str = (string) value.Handle.Target;
                       EncodeString(field, str, target);
                       break;
                   default:
                       throw new InvalidOperationException();
               }
           }
   
           private void EncodeGroupValue(Field field, int groupNo, sbyte scale, MteStringBuilder target)
           {
               // Masking off VarGroup leaves the element type; for example 66 & ~64 = 2, which is
               // Long.
               switch (valueTypes[field.Index] & ~ValueType.VarGroup)
               {
                   case ValueType.Char:
                       // Each lambda uses only its tuple argument, so field, value, scale and
                       // target all pass through that tuple.
                       EncodeGroupStructValue<char>(field, groupNo, scale, target,
                           x => EncodeChar(x.field, x.val, x.target));
                       break;
                   case ValueType.Long:
                       EncodeGroupStructValue<long>(field, groupNo, scale, target,
                           x => x.field.FormatPlain(x.target, x.val));
                       break;
                   case ValueType.DateTime:
                       EncodeGroupStructValue<DateTime>(field, groupNo, scale, target,
                           x => x.field.Format(x.target, x.val));
                       break;
                   case ValueType.TimeSpan:
                       EncodeGroupStructValue<TimeSpan>(field, groupNo, scale, target,
                           x => x.field.Format(x.target, x.val));
                       break;
                   case ValueType.Decimal:
                       EncodeGroupStructValue<decimal>(field, groupNo, scale, target,
                           x => x.field.Format(x.target, x.val, x.scale));
                       break;
                   case ValueType.String:
                       EncodeGroupValue<string>(field, groupNo, scale, target,
                           x => EncodeString(x.field, x.val, x.target));
                       break;
                   default:
                       throw new InvalidOperationException();
               }
           }
   
           /// <summary>
           /// A groupNo past the end, or a null element in a nullable list, writes the empty form;
           /// for a List&lt;long?&gt; {5, null}, groupNo 0 writes 5, while 1 and 2 write empty.
           /// </summary>
           private void EncodeGroupStructValue<T>(Field field, int groupNo, sbyte scale, MteStringBuilder target,
               Action<(Field field, T val, sbyte scale, MteStringBuilder target)> encode)
               where T : struct
           {
               T value;
               var obj = values[field.Index].Handle.Target;
               if (obj is IList<T> plain)
               {
                   if (groupNo >= plain.Count || !TryGetValue(plain, groupNo, out value))
                   {
                       field.FormatEmpty(target);
                       return;
                   }
               }
               else if (obj is IList<T?> nullable)
               {
                   if (groupNo >= nullable.Count || !TryGetValue(nullable, groupNo, out var nv) || nv == null)
                   {
                       field.FormatEmpty(target);
                       return;
                   }
   
                   value = nv.Value;
               }
               else
               {
                   throw new ArgumentException("Unexpected VarGroup value of type " + obj.GetType().Name);
               }
   
               encode((field, value, scale, target));
           }
   
           private void EncodeGroupValue<T>(Field field, int groupNo, sbyte scale, MteStringBuilder target, Action<(Field field, T val, sbyte scale, MteStringBuilder target)> encode)
               where T: class
           {
               // A null string element still reaches EncodeString, which writes the empty form.
               if (!TryGetValue((IList<T>) values[field.Index].Handle.Target, groupNo, out var value))
               {
                   field.FormatEmpty(target);
                   return;
               }
   
               encode((field, value, scale, target));
           }
   
           /// <summary>
           /// Returns false with a default value when groupNo is past the end.
           /// </summary>
           private static bool TryGetValue<T>(IList<T> group, int groupNo, out T value)
           {
               if (groupNo >= group.Count)
               {
                   value = default;
                   return false;
               }
   
               value = group[groupNo];
               return true;
           }
   
           [SuppressMessage("Microsoft.Security", "CA2103:ReviewImperativeSecurity")]
           private static unsafe void EncodeChar(Field field, char ch, MteStringBuilder target)
           {
               // A nul character is written as a space.
               if (ch == '\0')
               {
                   ch = ' ';
               }
   
               // Takes the address of the parameter copy on the stack, so a one-char span needs
               // neither pinning nor allocation.
               field.Format(target, new ReadOnlySpan<char>(&ch, 1));
           }
   
           private static void EncodeString(Field field, string str, MteStringBuilder target)
           {
               if (str == null)
               {
                   field.FormatEmpty(target);
                   return;
               }
   
               // Memo fields use their own formatter.
               if (field.Type == FieldType.Memo)
               {
                   field.FormatMemo(target, str.AsSpan());
               }
               else
               {
                   field.Format(target, str.AsSpan());
               }
           }
   
           // ReSharper disable once UnusedMethodReturnValue.Local
           internal int GetGroupSize(Field field)
           {
               // Non-list slots, Empty included, count as one value; a list slot gives the list's
               // element count, null elements included.
               return (valueTypes[field.Index] & ValueType.VarGroup) == 0
                   ? 1
                   : ((IList) values[field.Index].Handle.Target).Count;
           }
   
           /// <summary>
           /// Counts length in chars, not encoded bytes; for a list it sums the non-null strings,
           /// so {"ab", null, "cde"} gives 5. Any other non-string slot except Empty throws.
           /// </summary>
           internal int GetMemoSize(Field field)
           {
               switch (valueTypes[field.Index])
               {
                   case ValueType.Empty:
                       return 0;
                   case ValueType.String:
                       var handle = values[field.Index].Handle;
                       return handle.IsAllocated ? ((string)handle.Target).Length : 0;
                   case ValueType.String | ValueType.VarGroup:
                       handle = values[field.Index].Handle;
                       return handle.IsAllocated
                           ? ((IList<string>) handle.Target).Where(x => x != null).Sum(x => x.Length)
                           : 0;
                   default:
                       throw new InvalidOperationException($"Value of field {field.Name} is of type {valueTypes[field.Index]}");
               }
           }
   
           /// <summary>
           /// Returns the string only for a plain String slot; Empty gives null, and any other
           /// type, lists included, throws.
           /// </summary>
           internal string GetString(Field field)
           {
               switch (valueTypes[field.Index])
               {
                   case ValueType.Empty:
                       return null;
                   case ValueType.String:
                       var handle = values[field.Index].Handle;
                       return handle.IsAllocated ? (string)handle.Target : null;
                   default:
                       throw new InvalidOperationException($"Value of field {field.Name} is of type {valueTypes[field.Index]}");
               }
           }
   
           #region Data Structure
   
           /// <summary>
           /// Every member starts at offset 0, so the struct is as large as its largest member
           /// (decimal, 16 bytes) and writing one member overwrites the others.
           /// </summary>
           [StructLayout(LayoutKind.Explicit)]
           private struct Value
           {
               [FieldOffset(0)]
               public char Char;
   
               [FieldOffset(0)]
               public long Long;   // code, also contains date and time fields
   
               [FieldOffset(0)]
               public DateTime DateTime;
   
               [FieldOffset(0)]
               public TimeSpan TimeSpan;
   
               [FieldOffset(0)]
               public decimal Decimal; // float fields
   
               [FieldOffset(0)]
               public GCHandle Handle;
           }
   
           /// <summary>
           /// Byte flags: each base type is a single bit, and VarGroup is added to a base type to
           /// mark a list of that type.
           /// </summary>
           [Flags]
           private enum ValueType : byte
           {
               Empty = 0,
   
               Char = 1 << 0,
               Long = 1 << 1,
               Decimal = 1 << 2,
               DateTime = 1 << 3,
               TimeSpan = 1 << 4,
               String = 1 << 5,
   
               VarGroup = 1 << 6
           }
   
           #endregion
       }
   }
