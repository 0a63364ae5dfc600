using System;


namespace Mivirio.Relational
{
    /// <summary>
    /// Used in the TraceQuery event of the IDBRelationalSource interface
    /// </summary>
	public class QueryTraceEventArgs : EventArgs
    {
        private string query;
        /// <summary>
        /// The query text is stored as given, including null.
        /// </summary>
        public QueryTraceEventArgs(string query)
        {
            this.query = query;
        }
		public string Query
		{
			get
			{
				return query;
			}
		}
    }
}
