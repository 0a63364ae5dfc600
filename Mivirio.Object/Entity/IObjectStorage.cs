/*
 * Clone modes and the local object storage contract, which extends the object source with XML
 * export, cloning, clearing, cancelling, and typed creation, lookup and collection of entities.
 */
using System;
using System.Collections;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;

namespace Mivirio.Object.Entity {
	public enum CloneMode {
		Empty,
		NoData,
		NewData,
		Full,
		/// <summary>
		/// Information and Structure are aliases that share the values of NewData (2) and NoData
		/// (1), so they compare equal to them.
		/// </summary>
		Information = NewData,
		Structure = NoData
	}

	public interface IObjectStorage : IObjectSource {

		IServiceProvider ServiceProvider { get; set; }
		string GetXml();
		IObjectStorage Clone(CloneMode mode);
		void Clear();
		void Cancel();
		T Create<T>(params object[] args);
		object Create(Type type, params object[] args);

		T Find<T>(string oid);

		object Find(Type baseType, string oid);
		object Find(EntityData entityData, string oid);

		ICollection Collect(Type type);
		ICollection Collect(string query, IDictionary dicArgs);
		ICollection Collect(ObjectQuery query, params object[] args);
		ICollection Collect(ObjectQuery query, IDictionary args);
		ICollection Collect(ObjectQuery query, object args);
		ICollection Collect(string query, params object[] args);
		bool CheckIntegrity { get; set; }
		string Name { get; }
		bool Equals(object obj);
	}
}
