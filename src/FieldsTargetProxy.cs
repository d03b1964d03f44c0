/*
 * FieldsTargetProxy forwards every record call to Target and keeps the last int and string values
 * that pass through. FieldIndex holds the list of field numbers to decode for a message, either
 * all output fields in order or a given subset. Target must be set before any value arrives.
 */
using System;
using CodeGeneration;

namespace RALSANIX.ASTS.Client
{
	public sealed class FieldsTargetProxy : IRecord
	{
		public      IRecord   Target;
		
		public      int?     Int32Value { get; private set; }
		private     string   stringValue;
		public      string   StringValue { get => stringValue; set => stringValue = value; }

		public void SetFieldValue(Meta.Field field, int? value) {
			// Only int and string values are kept; long, char and decimal values are just
			// forwarded.
			Int32Value = value;
			Target.SetFieldValue(field, value);
		}
		public void SetFieldValue(Meta.Field field, long? value) {
			Target.SetFieldValue(field, value);
		}
		public void SetFieldValue(Meta.Field field, in StringValue value) {
			// Lets the StringValue update the cached string before the same value goes on to
			// Target.
			value.Update(ref stringValue);
			Target.SetFieldValue(field, in value);
		}
		public void SetFieldValue(Meta.Field field, char     value) {
			Target.SetFieldValue(field, value);
		}
		public void SetFieldValue(Meta.Field field, decimal? value) {
			Target.SetFieldValue(field, value);
		}
		public sbyte GetDecimals() { return Target.GetDecimals(); }
		public void  SetDecimals(sbyte decimals) { Target.SetDecimals(decimals); }
		void IRecord.SetFieldValue(Meta.Field field, in StringValue value) => SetFieldValue(field, in value);
	}
	/// <summary>Класс для декодирования сообщений по указанным полям.</summary>
	public sealed class FieldIndex
	{
		// 2018-12-17: Увеличил с 64 до 256, так как иногда размер сообщения EnhancedOrderBook дотягивал до 71
		private      const int MaxFieldCount = 256;
		private readonly byte[]  fldIndexBuffer = new byte[MaxFieldCount];
		private		 byte[]  fldIndex;
		
		/// <summary>
		/// Identity table where entry i holds i. It is filled once in the static constructor and
		/// shared by all instances.
		/// </summary>
		private	readonly static byte[]  everything;
		
		static FieldIndex()
		{
			everything = new byte[MaxFieldCount];
			for(int i = 0; i < everything.Length; i++) everything[i] = (byte)i;
		}
		public int Length { get; private set; }
		public int this[int index] { get => fldIndex[index]; }
		
		/// <summary>
		/// An empty span selects all output fields in order, so this[i] returns i. Otherwise the
		/// given numbers are copied into the instance buffer, for example [3, 7] gives Length 2 and
		/// this[1] == 7. A span longer than 256 makes CopyTo throw, and each call replaces the
		/// previous selection.
		/// </summary>
		public void Prepare(Meta.Message source, in Span<byte> fieldNumber)
		{
			if(fieldNumber.Length == 0) {
				Length   = source.Output.Count;
				fldIndex = everything;
				return;
			}
			Length = fieldNumber.Length;
			fieldNumber.CopyTo(fldIndexBuffer);
			fldIndex = fldIndexBuffer;
		}
	}
}
