/*
 * Contract for a Windows Forms control that builds a data source, exposing its SQL driver and
 * connection-string changes.
 */
using System;

namespace Mivirio.Data
{
	using Relational;
	using Relational.SqlDriver;
	using System.Windows.Forms;
	public interface IDataSourceBuilder
	{
		Control Builder
		{
			get;
		}
		IDataSource DataSource
		{
			get;
		}
		ISqlDriver SqlDriver
		{
			get;
		}
		IDbRelationalSource CreateRelationalSource();
		event EventHandler ConnectionStringChanged;
	}
}
