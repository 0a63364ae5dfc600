using System;
using System.Windows.Forms;

using Mivirio.Relational;
using Mivirio.Relational.RelationalSource;
using Mivirio.Relational.SqlDriver;

namespace Mivirio.Data.Odbc
{
	/// <summary>
	/// Source de données ODBC, son driver SQL (MySQL par défaut) et sa source relationnelle.
	/// La chaîne de connexion est donnée à la construction : il n'y a pas de contrôle d'édition.
	/// </summary>
	public class OdbcDataSourceBuilder : IDataSourceBuilder
	{
		private OdbcDataSource dataSource;
		private ISqlDriver sqlDriver;

		/// <summary>
		/// The connection string is set only here. Nothing later replaces dataSource or sqlDriver.
		/// </summary>
		public OdbcDataSourceBuilder(string connectionString)
		{
			dataSource = new OdbcDataSource(connectionString);
			sqlDriver = CreateSqlDriver();
		}

		/// <summary>
		/// This is called from the base constructor, so an override runs before the derived
		/// constructor body and must not use its fields.
		/// </summary>
		protected virtual ISqlDriver CreateSqlDriver()
		{
			return new MySqlDriver();
		}

		public virtual Control Builder
		{
			// There is no editing control; the connection string comes only from the constructor.
			get { return null; }
		}

		public virtual IDataSource DataSource
		{
			get { return dataSource; }
		}

		public virtual ISqlDriver SqlDriver
		{
			get { return sqlDriver; }
		}

		public virtual IDbRelationalSource CreateRelationalSource()
		{
			return new OdbcRelationalSource(dataSource.ConnectionString, SqlDriver);
		}

		/// <summary>
		/// The accessors are empty because the string never changes: handlers are dropped and never
		/// raised.
		/// </summary>
		public event EventHandler ConnectionStringChanged
		{
			add { }
			remove { }
		}
	}
}
