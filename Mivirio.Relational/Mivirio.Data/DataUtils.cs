using System.Data;

namespace Mivirio.Data
{
	public static class DataUtils
	{
		/// <summary>
		/// Table dont les recherches de colonnes et les comparaisons ignorent la casse.
		/// </summary>
		public static DataTable CreateCaseInsesitiveDataTable()
		{
			// Set explicitly so that Select, filters and sorting compare strings without regard to
			// case.
			DataTable table = new DataTable();
			table.CaseSensitive = false;
			return table;
		}
	}
}
