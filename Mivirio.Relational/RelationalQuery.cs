/*
 * Models a relational query as a tree of objects that an evaluator walks. Each concrete query type
 * derives from an abstract base that holds the distinct flag, the row cap, a parent link and a
 * tag. Each one implements EvaluateFrom by calling the matching method on an
 * IRelationalQueryEvaluator, so an evaluator picks its behaviour by query type without casting.
 * Projections, unions and unqualifiers set the Parent of whatever they wrap. Collection-typed and
 * operator-typed properties are marked XmlIgnore and mirrored by array or object properties. The
 * attributes on those mirrors list the concrete types XmlSerializer may read and write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Xml.Serialization;
using Mivirio.Expression;

namespace Mivirio.Relational
{

    public abstract class RelationalQuery
    {
        private bool distinct;

        /// <summary>
        /// Starts at long.MaxValue, so a query whose TopCount is never assigned carries the largest
        /// possible cap.
        /// </summary>
        private long topCount = long.MaxValue;

        private object parent, tag;

        /// <summary>
        /// The element type differs by subclass: scan, union, insert, update and delete return
        /// DataColumnInfo items, while project and unqualifier return DataColumn items.
        /// </summary>
        [XmlIgnore]
        public abstract ICollection DataColumns { get; }

        /// <summary>
        /// Double dispatch: each subclass passes itself to the one evaluator method named after its
        /// own type.
        /// </summary>
        public abstract void EvaluateFrom(IRelationalQueryEvaluator e);

        /// <summary>
        /// Returns a new AliasOperator built from this query and the alias; the caller uses that
        /// wrapper in place of the query.
        /// </summary>
        public RelationalOperator Rename(string alias)
        {
            return new AliasOperator(this, alias);
        }

        public bool Distinct
        {
            get { return distinct; }
            set { distinct = value; }
        }

        public long TopCount
        {
            get { return topCount; }
            set { topCount = value; }
        }

        /// <summary>
        /// Excluded from XML, so after deserialization the link is restored only where a parent's
        /// setter or Add assigns it.
        /// </summary>
        [XmlIgnore]
        public object Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }
    }

    public class ScanQuery : RelationalQuery
    {
        private DataColumnInfo[] dataColumnsInfo;
        private string sourceName;

        /// <summary>
        /// Parameterless constructor as XmlSerializer requires; source name and columns stay null
        /// until the serializer fills them.
        /// </summary>
        public ScanQuery() : base()
        {
        }

        /// <summary>
        /// Accepts a mix of DataColumn and DataColumnInfo items and converts each DataColumn; any
        /// other item type throws InvalidCastException. An empty collection gives a zero-length
        /// array, and sourceName is stored without checks.
        /// </summary>
        public ScanQuery(string sourceName, ICollection dataColumns)
                    : base()
        {
            if (dataColumns == null)
                throw new ArgumentNullException("dataColumns");

            this.sourceName = sourceName;

            dataColumnsInfo = new DataColumnInfo[dataColumns.Count];
            int idx = 0;
            foreach (object obj in dataColumns)
                if (obj is DataColumn)
                    DataColumnInfos[idx++] = new DataColumnInfo(obj as DataColumn);
                else
                    DataColumnInfos[idx++] = (DataColumnInfo)obj;
        }

        /// <summary>
        /// Serialized as a DataColumns element of DataColumnInfo items; DataColumns returns this
        /// same array, so changes made through either are shared.
        /// </summary>
        [XmlArrayItem("DataColumnInfo")]
        [XmlArray("DataColumns")]
        public DataColumnInfo[] DataColumnInfos
        {
            get { return dataColumnsInfo; }
            set { dataColumnsInfo = value; }
        }

        [XmlIgnore]
        public override ICollection DataColumns
        {
            get { return DataColumnInfos; }
        }

        public string SourceName
        {
            get { return sourceName; }
            set { sourceName = value; }
        }

        public override void EvaluateFrom(IRelationalQueryEvaluator e)
        {
            e.EvaluateScan(this);
        }
    }

    public class ProjectQuery : RelationalQuery
    {
        private RelationalOperator source;
        private ICollection columns;

        public ProjectQuery() : base()
        {
        }

        /// <summary>
        /// Points the source's Parent at this projection when a source is given; columns must hold
        /// SelectExpression items, because DataColumns casts each item to one.
        /// </summary>
        public ProjectQuery(RelationalOperator source, ICollection columns) : base()
        {
            this.source = source;
            if (Source != null) source.Parent = this;
            this.columns = columns;
        }

        [XmlIgnore]
        public ICollection Columns
        {
            get { return columns; }
        }

        [XmlIgnore]
        public override ICollection DataColumns
        {
            // Builds fresh DataColumn objects on every read, one per select item. An item uses its
            // alias when the alias is non-empty, and otherwise the bare name when the expression
            // is an ExpressionName. For example, [x AS a, y, x+1 AS s] yields columns a, y and s,
            // while an unaliased x+1 throws.
            get
            {
                DataColumn[] dataColumns = new DataColumn[columns.Count];
                int i = 0;
                foreach (SelectExpression se in columns)
                {
                    if (se.Alias == string.Empty)
                    {
                        if (se.Expr is ExpressionName)
                        {
                            dataColumns[i++] = new DataColumn(
                                ((ExpressionName)se.Expr).Value);
                        }
                        else
                        {
                            throw new Exception(se.Expr.GetType().Name +
                                                    " should be aliased");
                        }
                    }
                    else
                        dataColumns[i++] = new DataColumn(se.Alias);
                }
                return dataColumns;
            }
        }

        /// <summary>
        /// Serializable mirror of Columns: reading copies the items into a new object array in
        /// order, and writing replaces the whole collection with a new ArrayList of the given
        /// items.
        /// </summary>
        [XmlArrayItem(typeof(SelectExpression))]
        [XmlArray("Columns")]
        public object[] ColumnInfos
        {
            get
            {
                object[] result = new object[columns.Count];
                int j = 0;
                foreach (object o in columns)
                    result[j++] = o;
                return result;
            }
            set
            {
                IList list = new System.Collections.ArrayList();
                for (int j = 0; j < value.Length; j++)
                    list.Add(value[j]);
                columns = list;
            }
        }

        /// <summary>
        /// Setting a source also points its Parent here; SourceInfo writes through this setter, so
        /// the link survives an XML round trip.
        /// </summary>
        [XmlIgnore]
        public RelationalOperator Source
        {
            get { return source; }
            set { source = value; if (Source != null) source.Parent = this; }
        }

        /// <summary>
        /// Only FilterOperator, AliasOperator and JoinOperator sources can be written as XML; the
        /// setter's cast throws InvalidCastException for a value that is not a RelationalOperator.
        /// </summary>
        [XmlElement(typeof(FilterOperator))]
        [XmlElement(typeof(AliasOperator))]
        [XmlElement(typeof(JoinOperator))]
        public object SourceInfo
        {
            get { return source; }
            set { Source = (RelationalOperator)value; }
        }

        public override void EvaluateFrom(IRelationalQueryEvaluator e)
        {
            e.EvaluateProject(this);
        }
    }

    public class UnionQuery : RelationalQuery
    {
        DataColumnInfo[] dataColumnsInfo;
        /// <summary>
        /// Initialised at declaration, so the parameterless constructor and the SourceInfos setter
        /// always find a list to fill.
        /// </summary>
        IList sources = new System.Collections.ArrayList();

        public UnionQuery() : base()
        {
        }

        /// <summary>
        /// Both sources are required, and a null one throws NullReferenceException with the given
        /// message. Columns are converted as in ScanQuery, then both sources go through Add, so
        /// nested unions are flattened.
        /// </summary>
        public UnionQuery(RelationalQuery source1, RelationalQuery source2, ICollection dataColumns)
                    : base()
        {
            if (source1 == null)
                throw new NullReferenceException("source1 is null");
            if (source2 == null)
                throw new NullReferenceException("source2 is null");

            dataColumnsInfo = new DataColumnInfo[dataColumns.Count];
            int idx = 0;
            foreach (object obj in dataColumns)
                if (obj is DataColumn)
                    DataColumnInfos[idx++] = new DataColumnInfo(obj as DataColumn);
                else
                    DataColumnInfos[idx++] = (DataColumnInfo)obj;

            Add(source1);
            Add(source2);
        }

        [XmlIgnore]
        public override ICollection DataColumns
        {
            get { return dataColumnsInfo; }
        }

        [XmlArrayItem("DataColumn")]
        [XmlArray("DataColumns")]
        public DataColumnInfo[] DataColumnInfos
        {
            get { return dataColumnsInfo; }
            set { dataColumnsInfo = value; }
        }

        [XmlIgnore]
        public ICollection Sources
        {
            get { return sources; }
        }

        /// <summary>
        /// Elements are written as ScanQuery or UnionQuery. Reading clears the list and re-adds
        /// each item through Add, so Parent links are restored and any UnionQuery item is flattened
        /// into its members.
        /// </summary>
        [XmlArrayItem(typeof(ScanQuery))]
        [XmlArray("Sources")]
        [XmlArrayItem(typeof(UnionQuery))]
        public object[] SourceInfos
        {
            get
            {
                object[] ret = new object[sources.Count];
                for (int i = 0; i < ret.Length; i++)
                    ret[i] = sources[i];

                return ret;
            }
            set
            {
                sources.Clear();
                for (int i = 0; i < value.Length; i++)
                    Add((RelationalQuery)value[i]);
            }
        }

        /// <summary>
        /// Adding a union copies its current Sources instead of the union itself. For example, with
        /// sources [A], Add(union of B and C) leaves [A, B, C]. Parent is set only on the argument,
        /// so B and C keep pointing at the union they came from. A null source throws
        /// NullReferenceException.
        /// </summary>
        public void Add(RelationalQuery source)
        {
            source.Parent = this;

            if (source is UnionQuery)
                foreach (RelationalQuery q in ((UnionQuery)source).Sources)
                    sources.Add(q);
            else
                sources.Add(source);
        }

        public override void EvaluateFrom(IRelationalQueryEvaluator e)
        {
            e.EvaluateUnion(this);
        }
    }

    public class UnqualifierQuery : RelationalQuery
    {
        private RelationalOperator source;
        private System.Data.DataColumn[] dataColumns;

        public UnqualifierQuery()
            : base()
        {
        }

        /// <summary>
        /// Creates one DataColumn per source column from each ExpressionName's Value. Every item in
        /// source.Columns must be an ExpressionName, or the foreach cast throws
        /// InvalidCastException.
        /// </summary>
        public UnqualifierQuery(RelationalOperator source)
            : base()
        {
            this.source = source;
            if (source != null) source.Parent = this;
            dataColumns = new DataColumn[this.source.Columns.Count];
            int i = 0;
            foreach (ExpressionName en in this.source.Columns)
                dataColumns[i++] = new DataColumn(en.Value);
        }

        /// <summary>
        /// Fixed at construction; assigning Source later does not rebuild these columns.
        /// </summary>
        [XmlIgnore]
        public override ICollection DataColumns
        {
            get { return dataColumns; }
        }

        public override void EvaluateFrom(IRelationalQueryEvaluator e)
        {
            e.EvaluateUnqualifier(this);
        }

        [XmlIgnore]
        public RelationalOperator Source
        {
            get { return source; }
            set { source = value; if (source != null) source.Parent = this; }
        }

        /// <summary>
        /// Same serialization scheme as ProjectQuery.SourceInfo: only the three listed operator
        /// types can be written, and the value goes through Source so Parent is set.
        /// </summary>
        [XmlElement(typeof(FilterOperator))]
        [XmlElement(typeof(JoinOperator))]
        [XmlElement(typeof(AliasOperator))]
        public object SourceInfo
        {
            get { return source; }
            set { Source = (RelationalOperator)value; }
        }
    }

    public class InsertQuery : RelationalQuery
    {
        private DataColumnInfo[] dataColumnsInfo;
        private string sourceName;
        private Mivirio.Expression.ExpressionNode[] values;
        private RelationalQuery innerQuery;

        public InsertQuery() : base()
        {
        }

        /// <summary>
        /// Row-value form: the values array is kept as given and InnerQuery stays null.
        /// </summary>
        public InsertQuery(string sourceName, ICollection dataColumns, ExpressionNode[] values)
                        : this(sourceName, dataColumns)
        {
            this.values = values;
        }

        /// <summary>
        /// Query form: rows come from innerQuery and Values stays null.
        /// </summary>
        public InsertQuery(string sourceName, ICollection dataColumns, RelationalQuery innerQuery)
                        : this(sourceName, dataColumns)
        {
            this.innerQuery = innerQuery;
        }

        /// <summary>
        /// Shared by both public constructors: it requires dataColumns and converts it the same way
        /// as ScanQuery.
        /// </summary>
        private InsertQuery(string sourceName, ICollection dataColumns)
        {
            if (dataColumns == null)
                throw new ArgumentNullException("dataColumns");

            this.sourceName = sourceName;

            dataColumnsInfo = new DataColumnInfo[dataColumns.Count];
            int idx = 0;
            foreach (object obj in dataColumns)
                if (obj is DataColumn)
                    DataColumnInfos[idx++] = new DataColumnInfo(obj as DataColumn);
                else
                    DataColumnInfos[idx++] = (DataColumnInfo)obj;
        }

        [XmlArray("DataColumns")]
        [XmlArrayItem("DataColumnInfo")]
        public DataColumnInfo[] DataColumnInfos
        {
            get { return dataColumnsInfo; }
            set { dataColumnsInfo = value; }
        }

        [XmlIgnore]
        public override ICollection DataColumns
        {
            get { return DataColumnInfos; }
        }

        public string SourceName
        {
            get { return sourceName; }
            set { sourceName = value; }
        }

        /// <summary>
        /// Getter-only, like InnerQuery, so these are set only through the constructors.
        /// </summary>
        public Mivirio.Expression.ExpressionNode[] Values
        {
            get { return values; }
        }

        public RelationalQuery InnerQuery
        {
            get { return innerQuery; }
        }

        public override void EvaluateFrom(IRelationalQueryEvaluator e)
        {
            e.EvaluateInsert(this);
        }
    }

    public class UpdateQuery : RelationalQuery
    {
        /// <summary>
        /// The upper-case names are aliases that share values with the others: UPDATE with Update
        /// (0), SET with Insert (2) and SUBSTRACT with Delete (1). Because values repeat,
        /// converting a value back to a name may give either spelling.
        /// </summary>
        public enum UpdateQueryTypes
        {
            Update = 0,
            Delete = 1,
            Insert = 2,
            UPDATE = Update,
            SET = Insert,
            SUBSTRACT = Delete
        }

        private IList innerQueries;
        private IList setExpressions;
        private DataColumnInfo[] dataColumnsInfo;
        private string sourceName;
        private UpdateQueryTypes updateQueryType;
        private RelationalOperator relationOperator;

        /// <summary>
        /// Stores only the inner-query list; source name, set expressions, columns and operator
        /// stay null, and the type is the default Update (0).
        /// </summary>
        public UpdateQuery(IList innerQueries)
            : base()
        {
            this.innerQueries = innerQueries;
        }


        /// <summary>
        /// Copies setExpressions into a new ArrayList, so later edits to the caller's array are not
        /// seen, and a null array throws ArgumentNullException. Columns start as an empty array and
        /// InnerQueries as an empty list.
        /// </summary>
        public UpdateQuery(string sourceName, SetExpression[] setExpressions, UpdateQueryTypes queryType, RelationalOperator relationOperator)
            : base()
        {
            updateQueryType = queryType;
            this.setExpressions = new System.Collections.ArrayList(setExpressions);
            this.sourceName = sourceName;
            dataColumnsInfo = new DataColumnInfo[0];
            innerQueries = new System.Collections.ArrayList();
            this.relationOperator = relationOperator;
        }


        [XmlArrayItem("DataColumnInfo")]
        [XmlArray("DataColumns")]
        public DataColumnInfo[] DataColumnInfos
        {
            get { return dataColumnsInfo; }
            set { dataColumnsInfo = value; }
        }

        [XmlIgnore]
        public override ICollection DataColumns
        {
            get { return DataColumnInfos; }
        }

        public string SourceName
        {
            get { return sourceName; }
            set { sourceName = value; }
        }

        public IList SetExpressions
        {
            get { return setExpressions; }
        }

        public IList InnerQueries
        {
            get { return innerQueries; }
        }

        public override void EvaluateFrom(IRelationalQueryEvaluator e)
        {
            e.EvaluateUpdate(this);
        }

        public RelationalOperator RelationOperator
        {
            get { return relationOperator; }
        }

        public UpdateQueryTypes UpdateQueryType
        {
            get { return updateQueryType; }
        }
    }

    public class DeleteQuery : RelationalQuery
    {
        private IList innerQueries;
        private DataColumnInfo[] dataColumnsInfo;
        private string sourceName;
        private RelationalOperator relationOperator;
        private Mivirio.Expression.ExpressionName enoid;

        /// <summary>
        /// Stores only the inner-query list; source name, columns, operator and enoid stay null.
        /// </summary>
        public DeleteQuery(IList innerQueries)
            : base()
        {
            this.innerQueries = innerQueries;
        }

        /// <summary>
        /// Columns start as an empty array and InnerQueries as an empty list, matching
        /// UpdateQuery's explicit constructor.
        /// </summary>
        public DeleteQuery(string sourceName, RelationalOperator relationOperator, ExpressionName enoid)
            : base()
        {
            this.sourceName = sourceName;
            dataColumnsInfo = new DataColumnInfo[0];
            innerQueries = new System.Collections.ArrayList();
            this.relationOperator = relationOperator;
            this.enoid = enoid;
        }

        [XmlArrayItem("DataColumnInfo")]
        [XmlArray("DataColumns")]
        public DataColumnInfo[] DataColumnInfos
        {
            get { return dataColumnsInfo; }
            set { dataColumnsInfo = value; }
        }

        [XmlIgnore]
        public override ICollection DataColumns
        {
            get { return DataColumnInfos; }
        }

        public string SourceName
        {
            get { return sourceName; }
            set { sourceName = value; }
        }

        public IList InnerQueries
        {
            get { return innerQueries; }
        }

        public override void EvaluateFrom(IRelationalQueryEvaluator e)
        {
            e.EvaluateDelete(this);
        }

        /// <summary>
        /// Returns the ExpressionName passed as enoid, or null for an instance built from an
        /// inner-query list.
        /// </summary>
        public Mivirio.Expression.ExpressionName ExpressionNameOID
        {
            get { return enoid; }
        }

        public RelationalOperator RelationOperator
        {
            get { return relationOperator; }
        }
    }
}
