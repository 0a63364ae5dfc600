using System;
using Mivirio.Object;

namespace Norvatro
{
	#region NorvatroTables
	    /// <summary>
    /// Classe génerique des propriétés sur la structure des données
    /// </summary>
    public abstract class NorvatroTables
    {
        /// <summary>
        /// ClassId
        /// </summary>
		public virtual int ClassId
		{
			get
			{
				// The value comes from the subclass's m_ClassId. The property is virtual, so a
				// subclass may also override the public value.
				return m_ClassId;
			}
		}

        /// <summary>
        /// Class
        /// </summary>
		public virtual string Class
		{
			get
			{
				return m_Class;
			}
		}

        /// <summary>
        /// Prefix
        /// </summary>
		public virtual string Prefix
		{
			get
			{
				return m_Prefix;
			}
		}

		/// <summary>
		/// Must use [CreateInstance] factory method because constructor is protected
		/// </summary>
		protected virtual void OnCreate(object[] args)
		{
			// This always throws, so a subclass created through OnCreate must override it.
			throw new NotSupportedException("Cannot create instance of NorvatroTables");
		}

        #region ClassDef
        /// <summary>
        /// Class
        /// </summary>
        protected abstract string m_Class { get; }
        /// <summary>
        /// Prefix
        /// </summary>
        protected abstract string m_Prefix { get; }
        /// <summary>
        /// ClassId
        /// </summary>
        protected abstract int m_ClassId { get; }
        #endregion

    }
	#endregion
}
