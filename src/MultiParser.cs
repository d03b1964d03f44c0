/*
 * Parses a reply that holds several tables. Each table goes to a handler that the binder picks
 * from that table's own source description and filter, and the total row count is returned. The
 * sources and filters arrays run in parallel, and each table's Ref selects the matching entry from
 * both. Acquire builds the parser and, when AutoDetach is set, returns the result of Detach
 * instead.
 */
using RALSANIX.ASTS.Client.Native;

namespace RALSANIX.ASTS.Client
{
    #region Класс MultiParser

    internal class MultiParser : Parser
    {
        #region Инициализация

        /// <summary>
        /// Indexed by table Ref together with filters, so both arrays must share one order and
        /// cover every Ref the reply can carry.
        /// </summary>
        private readonly Meta.Message[] sources;
        private readonly string[] filters;

        internal MultiParser(Client client, Meta.Message[] sources, string[] filters, MteMsg msg) : base(client, msg)
        {
            this.sources = sources;
            this.filters = filters;
        }

        #endregion // Инициализация

        #region Переопределённые методы обобщённого класса

        public override bool IsEmpty { get { return Length <= 4; } }

        /// <summary>
        /// The copy shares the same sources and filters arrays but gets a default message.
        /// </summary>
        protected override Parser CreateCopy() { return new MultiParser(client, sources, filters, default(MteMsg)); }

        #endregion // Переопределённые методы обобщённого класса

        #region Переопределённые Предоставленные члены обобщённого класса

        protected override int Parse(IBinder2 binder)
        {
            // With no sources, no table is read and zero rows are reported.
            if (sources == null) return 0;

            int NumOfStoredRows = 0;
            foreach (MteTableReader tr in MteTableReader.ReadTables(GetDataReader()))
            {
                // A Ref beyond either array's length throws IndexOutOfRangeException.
                Meta.Message source = sources[tr.Ref];
                string filter = filters[tr.Ref];

                // определяем обработчик, куда будем загружать данные
                var target = binder.Detect(source, filter);

                // разбираем таблицу и загружаем данные
                Parse(tr, source, target);

                // обновляем счётчик загруженных строк
                NumOfStoredRows += tr.NumOfRows;
            }

            // For example, tables of 3 and 5 rows give a total of 8.
            return NumOfStoredRows;
        }

        #endregion //  Переопределённые Предоставленные члены обобщённого класса

        #region Дополнительные методы обобщённого класса

        internal static Parser Acquire(Client client, Meta.Message[] sources, string[] filters, MteMsg msg)
        {
            MultiParser parser = new MultiParser(client, sources, filters, msg);
            return AutoDetach ? parser.Detach() : parser;
        }

        #endregion // Дополнительные методы обобщённого класса
    } // class MultiParser

    #endregion // Класс MultiParser
} // RALSANIX.ASTS.Client
