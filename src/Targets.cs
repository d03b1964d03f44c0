namespace RALSANIX.ASTS.Client
{
	/// <summary>
	/// Chooses the receiver of a table's rows; a null result means the table has no receiver and
	/// its rows are skipped.
	/// </summary>
	public interface IBinder2
	{
		ITarget2 Detect(Meta.Message source, string filter);
	}
	/// <summary>
	/// Receives one table: the key fields of a row go to the record from InitKeyRecord, then every
	/// present field goes to the record from InitRecordUpdate.
	/// </summary>
	public interface ITarget2
	{
		void    InitTableUpdate();
		void    DoneTableUpdate();
		IRecord InitKeyRecord();
		IRecord InitRecordUpdate(out bool isNew);
		void    DoneRecordUpdate();
		void    SwitchOrderbook(string board, string paper);
	}
	/// <summary>
	/// Receives the decoded values of one record; GetDecimals gives the implied places of its
	/// Float fields.
	/// </summary>
	public interface IRecord
	{
		void  SetFieldValue(Meta.Field field, int?     value);
		void  SetFieldValue(Meta.Field field, long?    value);
		void  SetFieldValue(Meta.Field field, in StringValue value);
		void  SetFieldValue(Meta.Field field, char     value);
		void  SetFieldValue(Meta.Field field, decimal? value);
		sbyte GetDecimals();
		void  SetDecimals(sbyte decimals);
	}
}

namespace CodeGeneration
{
	using RALSANIX.ASTS.Client.Meta;

	/// <summary>
	/// Legacy receiver chooser, adapted to IBinder2 by LegacyBinderWrapper.
	/// </summary>
	public interface IBinder
	{
		ITarget Detect(Message source);
	}
	/// <summary>
	/// Legacy receiver: every table and record call carries the source and filter, and values
	/// arrive boxed.
	/// </summary>
	public interface ITarget
	{
		void InitTableUpdate(Message source, string filter);
		void DoneTableUpdate(Message source, string filter);
		bool InitRecordUpdate(Message source, string filter);
		void DoneRecordUpdate(Message source, string filter);
		void SwitchOrderbook(Message source, string filter, string board, string paper);
		int  GetRecordDecimals();
		void SetRecordDecimals(int decimals);
		void SetKeyValue(Field field, object value);
		void SetFieldValue(Field field, object value);
	}
}
