/*
 * Reads SQL Server system tables into a DataSet, turns it into XML, and reshapes that XML with an
 * embedded XSLT. GetXmlFromSqlServer asks the user for a connection, either through the OLE DB
 * Data Links dialog or through a SQL connection form, and builds the matching IDataSource. It
 * passes that source to GetXml and transforms the result with the SqlTransform.xslt resource.
 * Cancelling either dialog returns null.
 */
using System.Data;
using System.Data.Common;
using System.Xml;

namespace Mivirio.Data.SqlClient
{
	public class SqlParser
	{
		public static string GetXml(IDataSource datasource, string catalog)
		{
			using (IDbConnection conn = datasource.CreateConnection())
			{
				conn.Open();

				// Create the dataset and add DataTables to it
				DataSet mydataset = new DataSet(catalog);
				// One adapter on the open connection is reused, and only its select text changes
				// between fills. Each table is named after the system table it copies, so the XML
				// elements carry those names.
				DbDataAdapter da = datasource.CreateDataAdapter("select * from dbo.sysobjects", conn);
				DataTable sysobjects = new DataTable("sysobjects");
				da.Fill(sysobjects);
				mydataset.Tables.Add(sysobjects);

				da.SelectCommand.CommandText = "select * from dbo.syscolumns";
				DataTable syscolumns = new DataTable("syscolumns");
				da.Fill(syscolumns);
				mydataset.Tables.Add(syscolumns);

				da.SelectCommand.CommandText = "select * from dbo.sysdepends";
				DataTable sysdepends = new DataTable("sysdepends");
				da.Fill(sysdepends);
				mydataset.Tables.Add(sysdepends);

				da.SelectCommand.CommandText = "select * from dbo.sysindexes";
				DataTable sysindexes = new DataTable("sysindexes");
				da.Fill(sysindexes);
				mydataset.Tables.Add(sysindexes);

				da.SelectCommand.CommandText = "select * from dbo.sysreferences";
				DataTable sysreferences = new DataTable("sysreferences");
				da.Fill(sysreferences);
				mydataset.Tables.Add(sysreferences);

				da.SelectCommand.CommandText = "select * from dbo.systypes";
				DataTable systypes = new DataTable("systypes");
				da.Fill(systypes);
				mydataset.Tables.Add(systypes);

				da.SelectCommand.CommandText = "select * from dbo.sysconstraints";
				DataTable sysconstraints = new DataTable("sysconstraints");
				da.Fill(sysconstraints);
				mydataset.Tables.Add(sysconstraints);

				da.SelectCommand.CommandText = "select * from dbo.sysforeignkeys";
				DataTable sysforeignkeys = new DataTable("sysforeignkeys");
				da.Fill(sysforeignkeys);
				mydataset.Tables.Add(sysforeignkeys);

				da.SelectCommand.CommandText = "select * from dbo.sysindexkeys";
				DataTable sysindexkeys = new DataTable("sysindexkeys");
				da.Fill(sysindexkeys);
				mydataset.Tables.Add(sysindexkeys);

				// The dataset is named after the catalog, and that name becomes the root element
				// of the XML.
				return mydataset.GetXml();
			}
		}
		public XmlDocument GetXmlFromSqlServer(bool oleDb)
		{
			string connectionString;
			IDataSource datasource;
			string catalog;
			if (oleDb)
			{
				Interop.oledb32.DataLinks datalink = new Interop.oledb32.DataLinksClass();
				ADODB._Connection adoconnection = (ADODB._Connection)datalink.PromptNew();
				if (adoconnection != null)
				{
					// The OLE DB path uses a fixed dataset name, not the name of the real
					// database.
					catalog = "Catalog";
					connectionString = adoconnection.ConnectionString;
					datasource = new OleDb.OleDbDataSource(connectionString);
				}
				else
				{
					return null;
				}
			}
			else
			{
				FrmSqlConnection connection = new FrmSqlConnection();
				if (connection.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					catalog = connection.Catalog;
					// Prepends the chosen catalog so the queries read that database's system
					// tables.
					connectionString = "Initial Catalog=" + catalog + ";" + connection.ConnectionString;
					datasource = new SqlDataSource(connectionString);
				}
				else
				{
					return null;
				}
			}

			// Handles pending window messages so the closed dialog can repaint before the blocking
			// queries run.
			System.Windows.Forms.Application.DoEvents();

			XmlDocument exportXml = new XmlDocument();
			exportXml.LoadXml(SqlParser.GetXml(datasource, catalog));

			System.Xml.Xsl.XslCompiledTransform transform = new System.Xml.Xsl.XslCompiledTransform();
			System.Reflection.Assembly assembly = this.GetType().Assembly;
			// The lookup joins the assembly name with the SqlClient folder, so the XSLT must be
			// embedded under that exact name.
			using (System.IO.Stream stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".SqlClient.SqlTransform.xslt"))
			using (XmlTextReader reader = new XmlTextReader(stream))
				transform.Load(reader);
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			XmlWriter writer = new XmlTextWriter(new System.IO.StringWriter(text));

			XmlDocument importXml = new XmlDocument();

			// The output goes into the StringBuilder through the writer, then is parsed into a new
			// document, which is returned.
			transform.Transform(exportXml, writer);
			importXml.LoadXml(text.ToString());

			return importXml;
		}
	}
}
