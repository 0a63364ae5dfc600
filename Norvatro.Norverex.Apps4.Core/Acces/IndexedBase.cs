/*
 * Abstract base that gives a derived type an index, an indexed flag and a serialization offset,
 * all plain settable values with no checks.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
	/// <summary>
	/// Description résumée de IndexedBase.
	/// </summary>
	public abstract class IndexedBase : IIndexed
	{
		private int _Index = 0;
		private bool _IsIndexed;
		private int _Offset;
		public IndexedBase()
		{
		}
		~IndexedBase()
		{
		}

		#region IIndexed Membres

		/// <summary>
		/// Virtual no-op; LabelBase overrides it with another empty body.
		/// </summary>
		public virtual void Dispose()
		{
		}

		public int Index
		{
			get
			{
				return _Index;
			}
			set
			{
				_Index = value;
			}
		}

		public bool IsIndexed
		{
			get
			{
				return _IsIndexed;
			}
			set
			{
				_IsIndexed = value;
			}
		}

		/// <summary>
		/// Offset de l'objet pour la sérialisation
		/// </summary>
		public int Offset
		{
			get
			{
				return _Offset;
			}
			set
			{
				_Offset = value;
			}
		}

		/// <summary>
		/// For Index 3 and Offset 120 this gives "Index:3|Offset:120"; IsIndexed is not included.
		/// </summary>
		public override string ToString()
		{
			return "Index:" + Index + "|Offset:" + Offset;
		}



		#endregion
	}
}
