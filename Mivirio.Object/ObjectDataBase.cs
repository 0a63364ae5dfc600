/*
 * Binds an ObjectDomain to a database connection obtained through DataProviderFactory, and creates
 * ObjectQuery instances over that domain. A domain given by name is resolved through
 * ObjectDomainCollection.Default. Opening and closing are passed on to the data provider.
 */
using System;
using System.Data;
using System.Data.Common;

using System.IO;
using System.Xml.XPath;

using Mivirio;
using Mivirio.Expression;

using Mivirio.Object.Query;

namespace Mivirio.Object
{
	public class ObjectDataBase
	{
		readonly static log4net.ILog log = log4net.LogManager.GetLogger(typeof(ObjectDataBase));

		StringWriter queryLog;

		Domain.ObjectDomain objectDomain;
		DbConnection connection;
		DataProviderFactory dataProvider;

		public ObjectDataBase(string domain, DbConnection connection)
			:this(Mivirio.Object.Domain.ObjectDomainCollection.Default.Get(domain), connection)
		{}

		public ObjectDataBase(string domain, string connectionString, string dbProviderFactory)
			:this(Mivirio.Object.Domain.ObjectDomainCollection.Default.Get(domain), connectionString, dbProviderFactory)
		{}


		public ObjectDataBase(Domain.ObjectDomain domain, DbConnection connection)
		{
			this.objectDomain = domain;
			this.connection = connection;

			dataProvider = DataProviderFactory.GetFactory(connection);

		}

		public ObjectDataBase(Domain.ObjectDomain domain, string connectionString, string dbProviderFactory)
		{
			this.objectDomain = domain;
			dataProvider = DataProviderFactory.GetFactory(connectionString, dbProviderFactory);
			connection = dataProvider.Connection;
		}

		public Query.ObjectQuery ParseQuery(string text)
		{
			// Text that is not empty is parsed at once, so syntax errors surface here as a
			// ParseException.
			return new Query.ObjectQuery(Domain, text);
		}

		public Query.ObjectQuery ParseQuery(Query.ObjectQuery oql, string text)
		{
			// Only the path is replaced; the select columns, sort order and the other parts of the
			// given query stay as they were.
			oql.Path = Domain.ParsePath(text);
			return oql;
		}


		public override string ToString()
		{
			return "MivirioDataBase, oql = ";
		}

		public Domain.ObjectDomain Domain
		{
			get
			{
				return objectDomain;
			}
		}


		/// <summary>
		/// This value is only stored; nothing in this class passes it to the connection or the
		/// provider.
		/// </summary>
		DbTransaction currentTransaction;

		public DbTransaction CurrentTransaction
		{
			get
			{
				return currentTransaction;
			}
			set
			{
				currentTransaction = value;
			}
		}

		public IDbConnection Connection
		{
			get
			{
				// This returns the provider's connection, not necessarily the one passed to the
				// constructor.
				return dataProvider.Connection;
			}
		}

		public void Open()
		{
			dataProvider.Open();
		}

		public void Close()
		{
			dataProvider.Close();
		}
	}
}
