/*
 * Adapts an older binder and target interface to the IBinder2, ITarget2 and IRecord interfaces the
 * client uses, gives a do-nothing implementation of all three, and maps language codes to Lang
 * values. LegacyBinderWrapper owns a single LegacyTargetWrapper and refills it on each Detect call
 * with the found target, message and filter. The wrapper then forwards every table, record and
 * field call to that target, adding the stored message and filter. Calling InitKeyRecord or
 * InitRecordUpdate sets the phase that decides whether field values go to key setters or to field
 * setters.
 */
using CodeGeneration;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RALSANIX.ASTS.Client
{
	internal sealed class LegacyBinderWrapper : IBinder2
	{
		private readonly IBinder legacyBinder;
		/// <summary>
		/// One instance is reused by every Detect call, so a target returned earlier follows the
		/// latest detection.
		/// </summary>
		private readonly LegacyTargetWrapper targetWrapper;
		
		public LegacyBinderWrapper(IBinder legacyBinder)
		{
			this.legacyBinder  = legacyBinder;
			this.targetWrapper = new LegacyTargetWrapper();
		}
		public ITarget2 Detect(Meta.Message source, string filter)
		{
			var legacyTarget = legacyBinder.Detect(source);
			// The wrapper is refilled even when no target is found; a null target is still stored,
			// but the wrapper is not returned in that case.
			targetWrapper.UpdateTarget(legacyTarget, source, filter);
			if(legacyTarget != null) return targetWrapper;
				else                 return null;
		}
	}
	internal sealed class LegacyTargetWrapper : ITarget2, IRecord
	{
		private		  ITarget		currentTarget;
		private		  Meta.Message	currentSource;
		private		  string		currentFilter;
		/// <summary>
		/// True after InitKeyRecord and false after InitRecordUpdate; each SetFieldValue overload
		/// checks it to pick SetKeyValue or SetFieldValue on the target.
		/// </summary>
		private		  bool			parseKeyPhase;
		 
		internal void UpdateTarget(ITarget target, Meta.Message source, string filter)
		{
			this.currentTarget	= target;
			this.currentSource	= source;
			this.currentFilter	= filter;
		}
		public void InitTableUpdate() { currentTarget.InitTableUpdate(currentSource, currentFilter); }
		public void DoneTableUpdate() { currentTarget.DoneTableUpdate(currentSource, currentFilter); }
		public IRecord InitKeyRecord()
		{
			parseKeyPhase = true;
			return this;
		}
		public IRecord InitRecordUpdate(out bool isNew)
		{
			parseKeyPhase = false;
			isNew         = currentTarget.InitRecordUpdate(currentSource, currentFilter);
			return this;
		}
		public void DoneRecordUpdate() { currentTarget.DoneRecordUpdate(currentSource, currentFilter); }
		public void SwitchOrderbook(string board, string paper) { currentTarget.SwitchOrderbook(currentSource, currentFilter, board, paper); }
		/// <summary>
		/// Narrows the target's decimals value to sbyte.
		/// </summary>
		public sbyte GetDecimals()               { return (sbyte)currentTarget.GetRecordDecimals(); }
		public void  SetDecimals(sbyte decimals) { currentTarget.SetRecordDecimals(decimals); }
		public void SetFieldValue(Meta.Field field, int?     value) {
			// Values for fields of type Integer are widened to long? and take the long overload,
			// so such a field reaches the target the same way whether it was read as int or as
			// long; a null int? becomes a null long?.
			if(field.Type == Meta.FieldType.Integer) { SetFieldValue(field, (long?)value); return; }
			if(parseKeyPhase)	currentTarget.SetKeyValue(field, value);
			else			currentTarget.SetFieldValue(field, value);
		}
		public void SetFieldValue(Meta.Field field, long?    value) { 
			if(parseKeyPhase)	currentTarget.SetKeyValue(field, value);
			else			currentTarget.SetFieldValue(field, value);
		}
		public void SetFieldValue(Meta.Field field, in StringValue value) { 
			// The target gets the result of value.Get(), not the StringValue itself.
			if(parseKeyPhase)	currentTarget.SetKeyValue(field, value.Get());
			else			currentTarget.SetFieldValue(field, value.Get());
		}
		public void SetFieldValue(Meta.Field field, char     value) { 
			if(parseKeyPhase)	currentTarget.SetKeyValue(field, value);
			else			currentTarget.SetFieldValue(field, value);
		}
		public void SetFieldValue(Meta.Field field, decimal? value) { 
			if(parseKeyPhase)	currentTarget.SetKeyValue(field, value);
			else			currentTarget.SetFieldValue(field, value);
		}
		void IRecord.SetFieldValue(Meta.Field field, in StringValue value) => SetFieldValue(field, in value);
	}
	/// <summary>
	/// Accepts every call and ignores it. Detect returns this same object, InitRecordUpdate always
	/// reports isNew as false, and GetDecimals returns 0, so data can be parsed and thrown away.
	/// </summary>
	internal sealed class DummyTarget : IBinder2, ITarget2, IRecord
	{
		/// <summary>
		/// The class holds no state, so this one shared instance can serve every caller.
		/// </summary>
		public static readonly DummyTarget Default = new DummyTarget();
		
		public ITarget2  Detect(Meta.Message source, string filter)		{ return this; }
		public void      SetFieldValue(Meta.Field field, int?     value)	{ return    ; }
		public void      SetFieldValue(Meta.Field field, long?    value)	{ return    ; }
		public void      SetFieldValue(Meta.Field field, in StringValue value)	{ return    ; }
		public void      SetFieldValue(Meta.Field field, char     value) { return    ; }
		public void      SetFieldValue(Meta.Field field, decimal? value) { return    ; }
		public sbyte     GetDecimals()                  { return 0; }
		public void      SetDecimals(sbyte decimals)    { return   ; }
		public void      InitTableUpdate()              { return   ; }
		public void      DoneTableUpdate()              { return   ; }
		public IRecord   InitKeyRecord()                { return this; }
		public IRecord   InitRecordUpdate(out bool isNew) { isNew = false; return this; }
		public void      DoneRecordUpdate()             { return   ; }
		public void      SwitchOrderbook(string board, string paper) { return   ; }
		void IRecord.SetFieldValue(Meta.Field field, in StringValue value) => SetFieldValue(field, in value);
	}
	public sealed class Lang
	{
		public static Lang Russian { get; } = new Lang("R", "ru", "Russian");
		public static Lang English { get; } = new Lang("E", "en", "English");
		public static Lang Ukrainian { get; } = new Lang("U", "ua", "Ukrainian");
		
		public readonly string Short;
		public readonly string Iso;
		public readonly string Full;
		
		public Lang(string shrt, string iso, string full) { Short = shrt; Iso = iso; Full = full; }
		
		/// <summary>
		/// This is set up after Russian, English and Ukrainian because static initializers run in
		/// source order; if it moved above them, it would hold null values.
		/// </summary>
		private static readonly Dictionary<string, Lang> known = new Dictionary<string, Lang>() {
			{ "E",        English   },
			{ "EN",       English   },
			{ "ENGLISH",  English   },
			{ "R",        Russian   },
			{ "RU",       Russian   },
			{ "RUSSIAN",  Russian   },
			{ "U",        Ukrainian },
			{ "UA",       Ukrainian },
			{ "UKRANIAN", Ukrainian },
			{ "UKRAINIAN",Ukrainian },
		};
		/// <summary>
		/// Upper-cases the key first, so matching ignores case and accepts a short code, an ISO
		/// code or a full name, for example "en" becomes "EN" and gives English. Returns false with
		/// lang null when the key is unknown, and a null key throws.
		/// </summary>
		public static bool Find(string key, out Lang lang)
		{
			return known.TryGetValue(key.ToUpper(), out lang);
		}
	}
}
