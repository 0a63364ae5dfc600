// Stand-in for the Windows-only COM "Data Links" dialog (oledb32.dll, MSDASC) and the ADODB connection it returns:
// PromptNew asks for an OLE DB connection string in a small WinForms dialog, and returns null on Cancel.
using System.Windows.Forms;

namespace Interop.oledb32
{
	public interface DataLinks
	{
		object PromptNew();
	}

	public class DataLinksClass : DataLinks
	{
		public object PromptNew()
		{
			using (Form form = new Form())
			{
				TextBox connectionString = new TextBox();
				connectionString.Dock = DockStyle.Top;
				Button ok = new Button();
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				ok.Dock = DockStyle.Bottom;
				form.Text = "Data Link";
				form.Controls.Add(connectionString);
				form.Controls.Add(ok);
				form.AcceptButton = ok;
				return form.ShowDialog() == DialogResult.OK ? new ADODB.Connection(connectionString.Text) : null;
			}
		}
	}
}

namespace ADODB
{
	public interface _Connection
	{
		string ConnectionString { get; }
	}

	internal class Connection : _Connection
	{
		private readonly string connectionString;

		public Connection(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public string ConnectionString
		{
			get { return connectionString; }
		}
	}
}
