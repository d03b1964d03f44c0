/*
 * Parses a table message: the message data is read into a table, a binder, if given, picks a set
 * from the source metadata and filter, and the base Parse fills from all three. Acquire builds the
 * parser and detaches it when AutoDetach is set.
 */
namespace RALSANIX.ASTS.Client
{
  using System;

  using RALSANIX.ASTS.Client.Native;

  // =================================================================
  // таблица
  // =================================================================

  internal class TableParser : Parser
  {
    private readonly Meta.Message source;
    private readonly string filter;

    // -------------------------------------------------------

    internal TableParser(Client client, Meta.Message source, string filter, MteMsg msg)
        : base(client, msg)
    {
      this.source = source;
      this.filter = filter;
    }

    // -------------------------------------------------------

    public override bool IsEmpty
    {
      get { return Length == 0; }
    }
    
    // -------------------------------------------------------

    protected override Parser CreateCopy()
    {
      // The copy keeps source and filter but gets a default message instead of this one.
      return new TableParser(client, source, filter, default(MteMsg));
    }

    // -------------------------------------------------------

    protected override Int32 Parse(IBinder2 binder)
    {
      // Without metadata nothing is read and zero rows are reported.
      if (source == null)
        return 0;

      var tab = MteTableReader.ReadTable(GetDataReader());
      // A null binder leaves the set null.
      var set = binder != null ? binder.Detect(source, filter) : null;
      Parse(tab, source, set);
      // Reports rows read, so a three-row table returns 3.
      return tab.NumOfRows;
    }

    // -------------------------------------------------------

    internal static Parser Acquire(Client client, Meta.Message source, string filter, MteMsg msg)
    {
      var parser = new TableParser(client, source, filter, msg);
      return AutoDetach ? parser.Detach() : parser;
    }
  }
}
