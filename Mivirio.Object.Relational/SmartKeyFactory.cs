using System;
using System.Data;
using System.Text;
using System.Xml;
using Mivirio.Data;
using Mivirio.Object.Disconnected;
using Mivirio.Object;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Expression;
using Mivirio.Relational;
using System.Reflection;
using log4net;

namespace Mivirio.Object.Relational
{
	/// <summary>
	/// SmartKeyMapping configures the system to read int, and convert them into KeyValue.
	/// </summary>
	public class SmartKeyMapping : OidData
	{
		/// <summary>
		/// This mapping only supports a key made of exactly one column.
		/// </summary>
		public SmartKeyMapping(EntityData entityData, System.Xml.XmlNode metadata)
			: base(entityData, metadata)
		{
			if (DataColumns.Length != 1)
			{
				throw new ArgumentException("columns.Length != -1", "key");
			}
		}

		/// <summary>
		/// Converts a KeyValue, which contains a single int value, into a string.
		/// </summary>
		/// <param name="key">The KeyValue to convert.</param>
		/// <returns></returns>
		public override string GetOid(KeyValue key)
		{
			if (key.Values.Length != 1)
				throw new ArgumentException("key.Length != -1", "key");
			if (DBNull.Value == key.Values[0])
				return null;

			return key.Values[0].ToString();
		}

		/// <summary>
		/// Converts a string into a KeyValue
		/// </summary>
		/// <param name="oid">The oid to convert.</param>
		/// <returns></returns>
		public override KeyValue ExtractKey(string oid)
		{
			KeyValue result;
			try
			{
				// Only an overflow is rethrown as "invalid key format". Other parse errors
				// propagate from int.Parse as they are.
				result = new KeyValue(new object[] { int.Parse(oid) });
			}
			catch (OverflowException)
			{
				throw new Exception("invalid key format");
			}
			return result;
		}
	}

	/// <summary>
	/// SmartKeyFactory uses a smart key mixed with a database supplied int and values to compute the key value. 
	/// </summary>
	public class SmartKeyFactory : SmartKeyMapping, IOidFactory
	{
		public const int MaskLength = 24;
		private int oidRange;
		// The ClassId shifted into the high byte of the primary key
		private int mask;
		private int nextOid;
		private int maxOid;

		public SmartKeyFactory(EntityData entityData, System.Xml.XmlNode metadata) :
			base(entityData, metadata)
		{
			try
			{
				// The low 24 bits hold the sequence number and the bits above hold the ClassId.
				// For example, ClassId 3 gives mask 50331648 (0x03000000).
				mask = Convert.ToInt32(EntityData.ClassId) << MaskLength;
			}
			catch (Exception exc)
			{
				throw new Exception("bad or missing @classId attribute for type " + EntityData.EntityType.Name, exc);
			}

			// oidRange is configured first from the metadata. If it is not present, then
			// from the ExtendedProperties ...
			XmlNode oidRangeMetadata = metadata.SelectSingleNode("@oidRange");
			// The oidRange attribute wins over the "OidRange" extended property. With neither,
			// each key costs one procedure call.
			if (oidRangeMetadata != null)
			{
				oidRange = Convert.ToInt32(oidRangeMetadata.Value);
			}
			else if (EntityData.ExtendedProperties["OidRange"] != null)
			{
				oidRange = Convert.ToInt32(EntityData.ExtendedProperties["OidRange"]);
			}
			else
			{
				oidRange = 1;
			}

			// Since we are not using any configured statement, this code is useless for now ...
			XmlNode statementMetadata = metadata.SelectSingleNode("@sqlStatement");

			// The factory is registered with every ancestor's polymorphism manager and with its
			// own.
			for (EntityData data = EntityData.ParentData; data != null; data = data.ParentData)
			{
				data.PolymorphismManager.AddOidData(this);
			}
			if (EntityData.PolymorphismManager != null)
			{
				EntityData.PolymorphismManager.AddOidData(this);
			}
		}

		public IOidData OidData
		{
			get { return this; }
		}

		public object Discriminator
		{
			// Shifting back returns the ClassId only when it fits the top byte below the sign bit,
			// that is 0 to 127.
			get { return mask >> MaskLength; }
		}

		public void CreateKey(IEntityState state)
		{
			IRelationalEntityState relState = (IRelationalEntityState)state;
			// A key is sequence plus mask, e.g. 1000 + 0x03000000 = 50332648. The sequence must
			// stay below 16777216 or it spills into the ClassId bits.
			relState[PrimaryKey] = GetNextOid() + mask;
		}

		/// <summary>
		/// Executes an SQL Procedure that leases a number of values for us to use.
		/// </summary>
		/// <returns>The Oid value</returns>
		private int GetNextOid()
		{
			IDataSource dataSource = ObjectContext.ContextStorage.GetPersistentValues("DataSource") as IDataSource;
			// nextOid and maxOid both start at 0, so the first key always calls the procedure.
			if (nextOid >= maxOid)
			{
				using (IDbConnection connection = dataSource.CreateConnection())
				{
					IDbCommand command = connection.CreateCommand();
					command.CommandTimeout = 0;
					command.CommandText = "ITSEQ_NEXT_VAL";
					command.CommandType = CommandType.StoredProcedure;

					IDbDataParameter parameter = command.CreateParameter();
					parameter.ParameterName = "@seqid";
					parameter.DbType = DbType.AnsiString;
					parameter.Value = EntityData.EntityType.Name;
					command.Parameters.Add(parameter);

					parameter = command.CreateParameter();
					parameter.ParameterName = "@ident_incr";
					parameter.DbType = DbType.Int32;
					parameter.Value = oidRange;
					command.Parameters.Add(parameter);

					parameter = command.CreateParameter();
					parameter.ParameterName = "@result";
					parameter.DbType = DbType.Int32;
					parameter.Direction = ParameterDirection.Output;
					command.Parameters.Add(parameter);

					connection.Open();
					command.ExecuteNonQuery();
					nextOid = Convert.ToInt32(parameter.Value);
					// Leases a block of oidRange numbers. For example, a result of 1000 with range
					// 50 hands out 1000 to 1049, then calls again.
					maxOid = nextOid + oidRange;
				}
			}
			return nextOid++;
		}
	}

	public class CustomKeyMapping : OidData
	{
		public CustomKeyMapping(EntityData factory, XmlNode metadata) :
			base(factory, metadata)
		{
		}

		/// <summary>Converts a key into its string oid.</summary>
		/// <returns>the oid, or null if a key value is DBNull</returns>
		public override string GetOid(KeyValue key)
		{
			if (key.Values == null)
				return null;

			// Values are joined with ':', e.g. {5, "A"} becomes "5:A".
			StringBuilder sb = new StringBuilder();
			foreach (object oValue in key.Values)
			{
				if (sb.Length != 0)
					sb.Append(':');
				sb.Append(oValue);
				// The value is appended before this check, but a DBNull anywhere still makes the
				// whole oid null.
				if (oValue == DBNull.Value)
					return null;
			}
			return sb.ToString();
		}

		public override KeyValue ExtractKey(string oid)
		{
			string[] strValues = oid.Split(':');
			object[] values = new object[strValues.Length];
			int i = 0;
			// Parts are matched to key columns by position and converted to each column's type.
			foreach (DataColumn column in this.DataColumns)
			{
				values[i] = Convert.ChangeType(strValues[i], column.DataType);
				i++;
			}
			return new KeyValue(values);
		}
	}

	public class CustomKeyFactory : CustomKeyMapping, IOidFactory
	{
		public CustomKeyFactory(EntityData entityData, XmlNode metadata) :
			base(entityData, metadata)
		{
			for (EntityData data = EntityData.ParentData; data != null; data = data.ParentData)
			{
				data.PolymorphismManager.AddOidData(this);
			}
			if (EntityData.PolymorphismManager != null)
			{
				EntityData.PolymorphismManager.AddOidData(this);
			}
		}

		public IOidData OidData
		{
			get { return this; }
		}

		public object Discriminator
		{
			get { return EntityData.EntityType.Name + ':'; }
		}

		public virtual void CreateKey(IEntityState state)
		{
		}
	}




	/// <summary>
	/// CompositeKeyFactory is here for historical purpose. It has been replaced by CustomKeyFactory.
	/// </summary>
	[System.ObsoleteAttribute("use CustomKeyFactory instead")]
	public class CompositeKeyFactory : CustomKeyFactory
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="entityData">The metadata used by the factory.</param>
		/// <param name="metadata">Metadata (probably unused)</param>
		public CompositeKeyFactory(EntityData entityData, XmlNode metadata) :
			base(entityData, metadata)
		{
		}
	}

	/// <summary>
	/// AutoincKeyFactory implements the auto increment ("identity") mapping for
	/// databases that do not natively support this mapping.
	/// </summary>
	public class AutoIncrementKeyFactory : CustomKeyFactory
	{
		private object nextKey = null;
		protected string sqlStatement;
		protected int increment;
		public AutoIncrementKeyFactory(EntityData entityData, XmlNode metadata)
			: base(entityData, metadata)
		{
			increment = 1;
			XmlNode selectStatement = metadata.SelectSingleNode("@sqlStatement");
			if (selectStatement == null)
			{
				throw new Exception("Attribute " + entityData.EntityType.Name + "/mapping:entity/mapping:key/@sqlStatement not found");
			}
			sqlStatement = selectStatement.Value;
			XmlNode stepStatement = metadata.SelectSingleNode("@step");
			if (stepStatement != null)
			{
				try
				{
					increment = Int32.Parse(stepStatement.Value);
				}
				catch (Exception exc)
				{
					throw new Exception("Expecting integer value for attribute " + entityData.EntityType.Name + "/mapping:entity/mapping:key/@step", exc);
				}
			}
		}

		/// <summary>
		/// Evaluates the select statement from the metadata and assigns the next key to the state.
		/// </summary>
		public override void CreateKey(IEntityState state)
		{
			object tmp = nextKey;
			int id;
			// Only the first key queries the database. Later keys come from the cached counter.
			if (tmp == null)
			{
				// get entity data table and key column.
				IEntityFactory factory = (IEntityFactory)EntityData.GetService(typeof(IEntityFactory));
				EntityTableFactory tableFactory = factory as EntityTableFactory;
				if (tableFactory == null)
				{
					throw new ArgumentException(GetType().Name + "::CreateKey only works with factories of type Mivirio.Object.Relational.EntityTableFactory");
				}
				IDataSource dataSource = ObjectContext.ContextStorage.GetPersistentValues("DataSource") as IDataSource;
				using (IDbConnection connection = dataSource.CreateConnection())
				{
					IDbCommand command = connection.CreateCommand();
					command.CommandTimeout = 0;
					command.CommandText = sqlStatement;
					connection.Open();
					object res = command.ExecuteScalar();
					// On an empty result, e.g. an empty table, the first key equals increment.
					if (res == null || res == DBNull.Value)
					{
						id = increment;
					}
					else
					{
						// For example, a result of 41 with step 1 gives key 42, and the cached
						// next key becomes 43.
						id = Convert.ToInt32(res) + increment;
					}
				}
			}
			else
			{
				id = Convert.ToInt32(tmp);
			}
			nextKey = id + increment;
			IRelationalEntityState relState = (IRelationalEntityState)state;
			relState[PrimaryKey] = id;
		}
	}

	/// <summary>
	/// AutoDecrementKeyFactory assigns decreasing keys, starting below the smallest
	/// key in the table.
	/// </summary>
	[Obsolete("use AutoIncrementFactory instead")]
	public class AutoDecrementKeyFactory : AutoIncrementKeyFactory
	{
		public AutoDecrementKeyFactory(EntityData entityData, XmlNode metadata) :
			base(entityData, metadata)
		{
			IEntityFactory factory = (IEntityFactory)EntityData.GetService(typeof(IEntityFactory));
			EntityTableFactory tableFactory = factory as EntityTableFactory;
			// With MIN and step -1, a table whose lowest key is 10 yields 9, then 8. An empty
			// table starts at -1.
			sqlStatement = "select MIN(" + PrimaryKey + ") from " + tableFactory.TableName;
			increment = -1;
		}
	}


	/// <summary>
	/// Defines a guid key mapping
	/// </summary>
	public class GuidKeyMapping : CustomKeyMapping
	{
		public GuidKeyMapping(EntityData factory, XmlNode metadata)
			: base(factory, metadata)
		{
			if (DataColumns.Length != 1)
			{
				throw new ArgumentException("columns.Length != -1", "key");
			}
			foreach (DataColumn t in DataColumns)
			{
				// The single key column is forced to a 36-character string, the length of a Guid's
				// hyphenated text.
				t.DataType = typeof(string);
				t.MaxLength = 36;
			}
		}

		/// <summary>Converts a single-valued key into its string oid.</summary>
		/// <returns>the oid</returns>
		public override string GetOid(KeyValue key)
		{
			if (key.Values.Length != 1)
			{
				throw new ArgumentException("key.Length != 1", "key");
			}
			return base.GetOid(key);
		}

		public override KeyValue ExtractKey(string oid)
		{
			KeyValue result = base.ExtractKey(oid);
			if (result.Values.Length != 1)
			{
				throw new ArgumentException("result.Length != 1", "result");
			}
			return result;
		}
	}

	/// <summary>
	/// GUIDKeyFactory represents an OID made of a unique ID.
	/// The last three bytes are used to discriminate among multiple entity type stored in the same table.
	/// </summary>
	public class GuidKeyFactory : GuidKeyMapping, IOidFactory
	{
		// Suffix for class id
		private const int SUFFIX_LENGTH = 3;
		private string suffix;

		protected static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private static long msBaseDateTicks = new DateTime(1900, 1, 1).Ticks;

		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="entityData">The metadata used by the factory.</param>
		/// <param name="metadata">Metadata (probably unused)</param>
		public GuidKeyFactory(EntityData entityData, XmlNode metadata) :
			base(entityData, metadata)
		{
			if (string.IsNullOrEmpty(EntityData.ClassId))
			{
				throw new Exception("attribute @classId not found for type " + EntityData.EntityType.Name);
			}

			// Old pads the ClassId to 12 characters, replacing the whole last group. New pads it
			// to 3 characters, e.g. "7" becomes "007".
			if (CUtilTypeOID.TypeOID== ETypeOID.Old)
				suffix = EntityData.ClassId.PadLeft(12, '0');
			else
				suffix = EntityData.ClassId.PadLeft(SUFFIX_LENGTH, '0');

			if (log.IsDebugEnabled) log.Debug((" registering guidKeyFactory to parents " + entityData.EntityType.Name));
			for (EntityData data = EntityData.ParentData; data != null; data = data.ParentData)
			{
				if (log.IsDebugEnabled) log.Debug(("\tadding to " + data.EntityType.Name));
				data.PolymorphismManager.AddOidData(this);
			}
			if (EntityData.PolymorphismManager != null)
			{
				EntityData.PolymorphismManager.AddOidData(this);
			}
		}

		public IOidData OidData
		{
			get { return this; }
		}

		public object Discriminator
		{
			get { return suffix; }
		}

		public void CreateKey(IEntityState state)
		{
			IRelationalEntityState relState = (IRelationalEntityState)state;
			relState[PrimaryKey] = CreateNewKey();
		}

		public string CreateNewKey()
		{
			string guid = System.Guid.NewGuid().ToString();
			// The generated key always keeps 36 characters: the suffix replaces as many trailing
			// characters as it holds.
			if (CUtilTypeOID.TypeOID == ETypeOID.Old)
				return guid.Substring(0, guid.Length - 12) + suffix;

			// the last char was eaten by the suffix length
			return guid.Substring(0, guid.Length - SUFFIX_LENGTH) + suffix;
		}

		public string CreateKeyFromCle(long cle)
		{
			// The custom format fills the zero digits from the right and keeps the hyphens, e.g.
			// 42 becomes "00000000-0000-0000-0042-".
			string premier = cle.ToString("00000000-0000-0000-0000-");
			if (CUtilTypeOID.TypeOID== ETypeOID.Old)
				return premier + suffix;

			// In New mode the suffix is padded back to 12 characters, e.g. "007" becomes
			// "000000000007", to fill the last group.
			return premier + suffix.PadLeft(12, '0');
		}

		/// <summary>
		/// Creates a sequential (comb) guid whose last bytes hold the current date and time.
		/// </summary>
		/// <returns></returns>
		private static Guid NewComb()
		{
			byte[] guidArray = System.Guid.NewGuid().ToByteArray();

			DateTime now = DateTime.UtcNow;

			// Get the days and milliseconds which will be used to build  
			// the byte string  
			TimeSpan days = new TimeSpan(now.Ticks - msBaseDateTicks);
			TimeSpan msecs = new TimeSpan(now.Ticks - (new DateTime(now.Year, now.Month, now.Day).Ticks));

			// Convert to a byte array  
			// Note that SQL Server is accurate to 1000/300th of a millisecond so we divide by 3.333333  
			byte[] daysArray = BitConverter.GetBytes(days.Days);
			byte[] msecsArray = BitConverter.GetBytes((long)(msecs.TotalMilliseconds / 3.333333));

			// Reverse the bytes to match SQL Servers ordering  
			Array.Reverse(daysArray);
			Array.Reverse(msecsArray);

			// Copy the bytes into the guid  
			Array.Copy(daysArray, daysArray.Length - 2, guidArray, guidArray.Length - 6, 2);
			Array.Copy(msecsArray, msecsArray.Length - 4, guidArray, guidArray.Length - 4, 4);

			return new Guid(guidArray);
		}

		public long GetCleFromOID(string oid)
		{
			// The first 23 characters are the four leading groups with hyphens. Removing the
			// hyphens leaves 20 characters.
			oid = oid.Substring(0, 23).Replace("-", "");
			foreach (char car in oid)
			{
				if (char.IsLetter(car))
				{
					return -1;
				}
			}
			// Any letter returns -1 before parsing, so hexadecimal keys are not read as numbers.
			// Twenty digits above long.MaxValue make long.Parse throw.
			return long.Parse(oid);
		}

		/// <summary>Projects (selects) the oid from the scoped relational operator.</summary>
		/// <param name="correlation"></param>
		public override SelectExpression[] GetKeySelectExpression(string correlation)
		{
			ExpressionName[] keyColumns = GetKeyColumns(correlation);
			SelectExpression[] select = new SelectExpression[keyColumns.Length];
			for (int i = 0; i < select.Length; i++)
			{
				// The key is read as lowercase 36-character text, matching the lowercase form
				// Guid.ToString produces in CreateNewKey.
				ExpressionFunction fct = new ExpressionFunction("CAST", keyColumns[i], new ExpressionPrimary(ScannerToken.String, "varchar(36)"));
				ExpressionFunction finalFct = new ExpressionFunction("LOWER", fct);
				select[i] = new SelectExpression(finalFct, keyColumns[i].Value);
			}
			return select;
		}

	}

	public static class CUtilTypeOID
	{
		private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Stays null until Initialiser succeeds, and TypeOID throws while it is null.
		/// </summary>
		private static ETypeOID? _eTypeOid = null;

		public static bool Initialiser(IDataSourceBuilder iDataSourceBuilder)
		{
			IDataSource dataSource = iDataSourceBuilder.DataSource;
			// Without a data source the type stays unset and the caller gets false.
			if (dataSource == null) return false;
			using (IDbConnection connection = dataSource.CreateConnection())
			{
				IDbCommand command = connection.CreateCommand();
				command.CommandTimeout = 0;
				command.CommandText = "select MIN(OID) FROM UTILISATEUR";
				command.CommandType = CommandType.Text;
				connection.Open();
				object res = null;
				try
				{
					res = command.ExecuteScalar();
				}
				catch
				{
					throw;
				}
				finally
				{
					connection.Close();
				}
				string oid = res.ToString();
				// The type is Old when the 9 characters starting 12 from the end are all zeros.
				// This matches keys built with a ClassId padded to 12 characters.
				if (oid.Length >= 12 && oid.Substring(oid.Length - 12, 9) == "000000000")
					_eTypeOid = ETypeOID.Old;
				else
					_eTypeOid = ETypeOID.New;
			}
			return true;
		}

		public static void ResetTypeOID()
		{
			// Forces the next Initialiser call to detect the type again. Until then, TypeOID
			// throws.
			_eTypeOid = null;
		}

		public static ETypeOID TypeOID
		{
			get
			{
				if (_eTypeOid == null)
					throw new Exception("Le type des OID n'a pas été initialisé");
				return _eTypeOid.Value;
			}
		}
	}
}
