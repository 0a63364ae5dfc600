/*
 * Reads an OLE DB database's schema and returns it as an XmlDocument. Five schema rowsets (tables,
 * columns, indexes, foreign keys and primary keys) go into a DataSet while FrmProgressBar shows
 * progress. The DataSet's XML is then run through an XSLT embedded in the assembly. Null comes
 * back if the user cancels a dialog or the connection fails to open.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Reflection;
using System.IO;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Diagnostics;

namespace Mivirio.Data.OleDb
{
	public class OleDbParser
	{
		public OleDbParser()
		{
		}

		/// <summary>
		/// Shows the OLE DB Data Link prompt and wraps the connection string the user builds in a
		/// new, unopened OleDbConnection. Returns null when the prompt yields no connection.
		/// </summary>
		private OleDbConnection GetConnection()
		{
			// création de l'objet permettant la saisi de la chaine de connexion
			Interop.oledb32.DataLinksClass dataLinks =new Interop.oledb32.DataLinksClass();

			ADODB._Connection oConnection =  (ADODB._Connection) dataLinks.PromptNew(); 
			// saisie annulée : pas de connexion
			return oConnection == null ? null : new OleDbConnection(oConnection.ConnectionString);
		}

		/// <summary>
		/// In automatic mode the string, schema and namespace arguments are used as given.
		/// Otherwise the Data Link prompt and FrmOleDBConnexion supply them, and the table filter
		/// can only come from the dialog.
		/// </summary>
		public XmlDocument GetXmlFromOleDB(string p_stConnexionString, string p_stSchema, string p_stNamespace, bool p_bAutomaticMode)
		{
			FrmProgressBar frmProgress=new FrmProgressBar();
			OleDbConnection connection;

			// récupération de la chaine de connexion
			if (!p_bAutomaticMode)
				connection = GetConnection();
			else
				connection = new OleDbConnection(p_stConnexionString);
			if (connection == null) return null;

			// initialisation de la variable schéma
			string stSchema=p_stSchema;
			// initialisation de la variable tables
			string stTables="";
			// initialisation de la variable namespace
			string stNamespace=p_stNamespace;

			if (!p_bAutomaticMode)
			{
				FrmOleDBConnexion frmOleDbConnexion = new FrmOleDBConnexion();
				frmOleDbConnexion.tbxConnectionString.Text = connection.ConnectionString ;
				if (frmOleDbConnexion.ShowDialog() != DialogResult.OK) return null;
				stSchema = frmOleDbConnexion.Txt_Schema.Text.Trim();
				stTables = frmOleDbConnexion.Txt_Table.Text.Trim();
				// A blank namespace box keeps the caller's p_stNamespace.
				if (frmOleDbConnexion.Txt_NameSpace.Text.Trim() !="")
				{
					stNamespace = frmOleDbConnexion.Txt_NameSpace.Text;
				}
			}

			// validation du schéma
			if (stSchema=="") stSchema=null;
			// validation des tables
			if (stTables=="") stTables=null;

			// The namespace becomes the DataSet name and so the root element of GetXml output. A
			// blank one falls back to "importation".
			if (stNamespace.Trim().Length==0)
			{
				stNamespace="importation";				
			}

			DataSet dsSchema =new DataSet(stNamespace);
			// ouvertre de la connexion
			try
			{
				connection.Open();
			}
			catch(Exception ex)
			{
				MessageBox.Show("Error on connection");
				Trace.WriteLine(ex.Message );
				Trace.WriteLine(ex.StackTrace );
				return null;
			}
			try
			{
				frmProgress.Show();
				frmProgress.progressBar1.Maximum = 5;
				frmProgress.progressBar1.Value = 0;
				frmProgress.Lab_Progress.Text = "0 / 5";

				// OLE DB restrictions go by rowset column order, and null means no restriction.
				// For Tables the order is catalog, schema, table name and table type, so the
				// filters sit at positions 1 and 2.
				dsSchema.Tables.Add(connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[]{null, stSchema=="" ? null : stSchema ,stTables =="" ? null : stTables, null}));
				frmProgress.progressBar1.Value +=1;
				// DoEvents lets the progress form repaint between the blocking schema calls.
				System.Windows.Forms.Application.DoEvents();

				frmProgress.Lab_Progress.Text = "1  /  5 (tables)"; 
				
				dsSchema.Tables.Add(connection.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[]{null, stSchema=="" ? null : stSchema ,stTables =="" ? null : stTables, null}));
				// Relies on the returned table being named "Columns". Each numeric code is mapped
				// to its OleDbType name, so 3 becomes "Integer". The two renames then put the name
				// in DATA_TYPE and the code in OLEDB_TYPECODE, in the only order that avoids a
				// duplicate column name.
				dsSchema.Tables["Columns"].Columns.Add("ColumnType" ,typeof(string));
				foreach (DataRow row in dsSchema.Tables["Columns"].Rows)
                {
                    row["ColumnType"] = System.Enum.GetName(typeof(OleDbType), row["DATA_TYPE"]);
                }
				dsSchema.Tables["Columns"].Columns["DATA_TYPE"].ColumnName="OLEDB_TYPECODE";
				dsSchema.Tables["Columns"].Columns["ColumnType"].ColumnName="DATA_TYPE";
				frmProgress.progressBar1.Value +=1;
				frmProgress.Lab_Progress.Text = "2 / 5 (Columns)";
				System.Windows.Forms.Application.DoEvents();


				// For Indexes the table name is the fifth restriction, after catalog, schema,
				// index name and type.
				dsSchema.Tables.Add(connection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new object[]{null, stSchema==""  ? null : stSchema ,null,null,stTables=="" ? null : stTables}));
				frmProgress.progressBar1.Value +=1;
				frmProgress.Lab_Progress.Text = "3 / 5 (indexes)";
				System.Windows.Forms.Application.DoEvents();

				// The filters fill the foreign-key side (positions 4 and 5), so rows are matched
				// on the referencing table.
				dsSchema.Tables.Add(connection.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys, new object[]{null, null,null,null,stSchema=="" ? null : stSchema ,stTables=="" ? null : stTables}));
				frmProgress.progressBar1.Value +=1;
				frmProgress.Lab_Progress.Text = "4 / 5 (Foreign Keys)";
				System.Windows.Forms.Application.DoEvents();

				dsSchema.Tables.Add(connection.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[]{null, stSchema=="" ? null : stSchema ,stTables=="" ? null : stTables}));
				frmProgress.progressBar1.Value +=1;
				frmProgress.Lab_Progress.Text = "5 / 5 (Primary Keys)";
				System.Windows.Forms.Application.DoEvents();

				XmlDocument docInput =new XmlDocument();
				docInput.LoadXml(dsSchema.GetXml());

				XslCompiledTransform transform =new XslCompiledTransform();

				Assembly a =this.GetType().Assembly;
				// The resource name is the assembly's simple name plus
				// ".OleDb.OleDBTransform.xslt", so renaming the assembly or moving the stylesheet
				// changes what is looked up.
				Stream st=a.GetManifestResourceStream(a.GetName().Name + @".OleDb.OleDBTransform.xslt");
				transform.Load(new XmlTextReader(st));

				StringBuilder sb =new StringBuilder();
				XmlWriter xw =new XmlTextWriter(new StringWriter(sb));

				XmlDocument docResult =new XmlDocument();
				transform.Transform(docInput,xw);
				docResult.LoadXml(sb.ToString());
				return docResult;
			}
			finally
			{
				// Runs on both the success and the exception path once the connection is open,
				// closing it and disposing the progress form. The last DoEvents processes the
				// form's close.
				connection.Close();
				frmProgress.Close();
				frmProgress.Dispose();
				frmProgress = null;
				System.Windows.Forms.Application.DoEvents();
			}
		}
	}
}
