/*
 * Declares the contracts that link domain metadata (properties, references, entities) to
 * relational storage. Mappings add data columns, strategies build relational expressions and join
 * or cross operators, and key strategies convert rows and oid strings into KeyValue objects.
 * Providers hand out a strategy for a given MappingStrategyEnum value. InverseForeignKeyFactory
 * implements the reference mapping, reference strategy and provider contracts, and its provider
 * method returns the factory itself.
 */
using System;
using System.Data;
using System.Collections;

using Mivirio.Expression;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;
using Mivirio.Relational;
using JoinHint = Mivirio.Relational.JoinHint;


namespace Mivirio.Object.Relational {
	public interface IPropertyMapping
	{
		Mivirio.Object.Domain.PropertyData PropertyData { get; }
		void InsertDataColumn(IList dataColumns);
	}

	public interface IReferenceMapping
	{
		Mivirio.Object.Domain.ReferenceData ReferenceData { get; }
		void InsertDataColumn(IList dataColumns);
	}

	public interface IPropertyMappingStrategy
	{
		ExpressionNode GetRelationalExpression(string correlation);
        void InsertRelationalColumn(IList columns, string correlation);
    }

    /// <summary>
    /// Key handling for an entity table: it reads a KeyValue from a DataRow, converts between
    /// KeyValue and oid string in both directions, and builds key column, expression and select
    /// lists for a given qualifier.
    /// </summary>
    public interface IKeyMappingStrategy
    {
        System.Data.DataColumn[] DataColumns { get; }
        bool Identity { get; }
        string PrimaryKey { get; }
        string SortString { get; }
        KeyValue GetKey( DataRow row );
        ExpressionName[] GetKeyColumns( string qualifier );
        RelationalQuery Project( RelationalOperator op, string qualifier );
        ExpressionNode[] GetKeyExpression( string qualifier );
        ExpressionName GetOidExpression( string qualifier );
        SelectExpression[] GetKeySelectExpression( string qualifier );
        string GetOid(KeyValue key);
        KeyValue ExtractKey( string oid );
        void InsertKeyColumns( IList columns );
    }

    public enum ETypeOID
    {
        Old = 0,
        New = 1
    }

    /// <summary>
    /// Relational mapping of a reference (single or collection).
    /// </summary>
    public interface IReferenceMappingStrategy {

		ExpressionNode GetRelationalExpression(string correlation, string value, string alias);

		RelationalOperator Join(bool isOuterJoin, RelationalOperator source, RelationalQuery targetQuery, IKeyMappingStrategy targetKey, string selector, string alias, bool partial, Mivirio.Object.Domain.EntityData sourceEntity, JoinHint joinHint);

		RelationalOperator Cross(RelationalOperator source, RelationalQuery targetQuery, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint);

		RelationalOperator Cross(RelationalOperator source, RelationalOperator source2, string correlation, string alias, ExpressionNode joinCondition, bool isOuterJoin, JoinHint joinHint);

    }

	/// <summary>
	/// InverseForeignKeyFactory.Join asks the target entity's provider for the Remote2 strategy to
	/// get the primary key it joins on.
	/// </summary>
	public enum MappingStrategyEnum
	{
		Local,
		Remote2
	}

	public interface IEntityMappingStrategyProvider
	{
		IEntityMappingStrategy GetMappingStrategy( MappingStrategyEnum ms );
	}

	public interface IEntityMappingStrategy
	{
		Mivirio.Object.Domain.EntityData EntityData { get; }
		RelationalQuery ProperInstancesQuery { get; }
		RelationalQuery AllInstancesQuery { get; }
		ICollection AllInstancesQueryArray { get; }
		ICollection AllChildsArray { get; }
		IKeyMappingStrategy KeyMappingStrategy { get; }
	}

	public interface IReferenceMappingStrategyProvider
	{
		IReferenceMappingStrategy GetMappingStrategy( MappingStrategyEnum ms );
	}

	/// <summary>
	/// Update and Commit receive a Guid transaction id, and this contract turns such an id into an
	/// IDbTransaction.
	/// </summary>
	public interface IRelationalObjectSource
	{
		IDbTransaction GetTransaction(Guid idTransaction);
	}

	/// <summary>
	/// InverseForeignKeyFactory.EnumTargetKeys casts entity states to this interface to read each
	/// target's Key, so states reaching it must implement it.
	/// </summary>
	public interface IRelationalEntityState
	{
		object this[string name] { get; set; }
		KeyValue Key { get; }
    }
}
