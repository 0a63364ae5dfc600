/*
 * Builds the base class's relational source from a connection string: a non-empty value yields a
 * SqlRelationalSource with a TransactSqlDriver, and null or empty clears it.
 */
using System;

namespace Mivirio.Object.Relational
{
	using Mivirio.Relational.RelationalSource;
	using Mivirio.Relational.SqlDriver;
	using System.ComponentModel;

	public class SqlObjectSource
		: RelationalObjectSource
	{
		private string connectionString = "";
		[
			DefaultValue("")
		]
		public string ConnectionString
		{
			get
			{
				return connectionString;
			}
			set
			{
				connectionString = value;
				if(value != null && value != "")
				{
					// Each assignment makes a new source.
					this.RelationalSource = new SqlRelationalSource(connectionString, new TransactSqlDriver());
				}
				else
				{
					this.RelationalSource = null;
				}
			}
		}
	}

}
