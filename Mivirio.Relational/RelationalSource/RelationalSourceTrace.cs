/*
 * Turns database commands into readable text for logging and maps a parameter's DbType to a column
 * type name. Both methods are virtual, so a subclass can change either rendering.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;

namespace Mivirio.Relational.RelationalSource
{
	public class RelationalSourceTrace
	{
		public RelationalSourceTrace()
		{
		}

        public virtual string GetTrace(string commandText, IDbCommand command)
        {
            StringBuilder sb = new StringBuilder(commandText);

            if (command.Parameters.Count != 0)
            {
                sb.Append(" (");
                // Becomes true after the first parameter, so a separator is placed only before
                // each later one.
                bool comma = false;

                foreach (IDbDataParameter prm in command.Parameters)
                {
					if (comma)
						sb.Append (", ");
					comma = true;
                    sb.Append(prm.ParameterName);
                    sb.Append(" = '");
                    sb.Append(Convert.ToString(prm.Value, CultureInfo.InvariantCulture));
                    sb.Append("'");
                }
                sb.Append(")");
            }

            return sb.ToString();
        }

        public virtual string GetDBTypeString(IDbDataParameter prm)
        {
            switch (prm.DbType)
            {
                case DbType.AnsiString:
                case DbType.String:
                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                    // The size comes from the current value plus one: the value "abc" gives
                    // varchar(4), and a null value converts to an empty string and gives
                    // varchar(1).
                    return "varchar(" + (Convert.ToString(prm.Value).Length + 1).ToString() + ")";

                case DbType.Binary:
                    return "longblob";

                case DbType.Boolean:
                    return "bit";

                case DbType.Byte:
                    return "byte";

                case DbType.Currency:
                    return "currency";

                case DbType.Date:
                case DbType.DateTime:
                case DbType.Time:
                    return "datetime";

                case DbType.Decimal:
                    return "decimal(15,4)";

                case DbType.Double:
                    return "double(15,4)";

                case DbType.Guid:
                    return "uniqueidentifier";

                case DbType.Int16:
                    return "int";

                case DbType.Int32:
                    return "int";

                case DbType.Int64:
                    return "int";

                case DbType.Single:
                    return "float(15,4)";

                // Any other DbType falls back to its enum name.
                default:
                    return prm.DbType.ToString();
            }
        }
	}
}
