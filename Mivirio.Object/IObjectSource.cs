/*
 * Read and bulk-operation contract for a disposable entity source: it fills DataSets or
 * DataTables, counts, reads, deletes and executes, taking a type, an ObjectQuery or a query
 * string, with arguments as a params array or a dictionary, and it raises a retry event.
 */
using System;
using System.Data;
using System.Collections;
using Mivirio.Object.Query;
using Mivirio.Object.Entity;
using Mivirio.Object.Domain;

namespace Mivirio.Object {
    /// <summary>
    /// Delegate do evento de retry da source
    /// </summary>
    public delegate void ObjectSourceRetryEventHandler( object sender, ObjectSourceRetryEventArgs e );

    /// <summary>
    /// interface de um source de entidades do framework
    /// </summary>
    public interface IObjectSource:IDisposable {
        string RootDomain { get; set; }
        ChildDomainCollection ChildDomains { get; }
        Type GetType( object entity );
        void Fill( DataSet dataset, Type type );
        void Fill( DataSet dataset, ObjectQuery query, params object[] args );
        void Fill( DataSet dataset, string query, params object[] args );
        void Fill( DataSet dataset, string query, IDictionary args );
        /// <summary>
        /// Fill(ds, "Orders", typeof(Order)) binds here and not to the string-query overload with
        /// one object argument, because Type converts better to Type than to object.
        /// </summary>
        void Fill( DataSet dataset, string tableName, Type type );
        void Fill( DataSet dataset, string tableName, ObjectQuery query, params object[] args );
        void Fill( DataSet dataset, string tableName, string query, params object[] args );
        void Fill( DataTable table, Type type );
        void Fill( DataTable table, ObjectQuery query, params object[] args );
        void Fill( DataTable table, string query, params object[] args );
        void Fill( DataTable table, string query, IDictionary args );
        void Fill( DataTable table, ObjectQuery query, IDictionary args );
        long GetCount( Type type );
        long GetCount( ObjectQuery query, params object[] args );
        long GetCount( string query, params object[] args );
        IDataReader GetDataReader( Type type );
        IDataReader GetDataReader( ObjectQuery query, params object[] args );
        IDataReader GetDataReader( string query, params object[] args );
        object GetScalar( ObjectQuery query, params object[] args );
        object GetScalar( string query, params object[] args );
        /// <summary>
        /// Delete takes one entity object, while DeleteAll removes by type, path or query string.
        /// </summary>
        void Delete( object entity );
        void DeleteAll( Type type );
        void DeleteAll( ObjectPath path, params object[] args );
        void DeleteAll( string query, params object[] args );
        /// <summary>
        /// A dictionary passed as args binds to an IDictionary overload, since IDictionary is a
        /// better conversion than object in the params form; overloads without that form, such as
        /// GetCount, take it as one positional argument.
        /// </summary>
        void ExecuteNonQuery( string query, IDictionary args );
        void ExecuteNonQuery( ObjectQuery query, IDictionary args );
        void ExecuteNonQuery( string query, params object[] args );
        void ExecuteNonQuery( ObjectQuery query, params object[] args );
        /// <summary>
        /// Evento para retentativas
        /// </summary>
        event ObjectSourceRetryEventHandler ObjectSourceRetry;
    }
}
