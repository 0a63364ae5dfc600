using System;
using System.Collections.Generic;
using Norvatro.Norverex.Apps4.Core.Acces;
using Norvatro.Norverex.Apps4.Core.Common;
using System.Collections;
namespace Norvatro.Norverex.Apps4.Core.Common
{
    /// <summary>
    /// Les listes benched sont des collection d'objet bas sur le design "property benched lists".
    /// Cette classe doit inclure en son sein l'increment des item de la collection
    /// afin de gerer des regles auto. sur la collection
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class GeneriqueBenchedList<T> : IndexedList<T> where T : IIndexed
    {
        /// <summary>
        /// When true, subclasses measure each value by its compressed length, not its raw length,
        /// when deciding whether to bench it.
        /// </summary>
        protected bool _Compress;
        /// <summary>
        /// Si la liste de benched eest vrai les attribut benched des elements de la collection sont
        /// postionnes en fonction de leur frequence d'apparition
        /// </summary>
        protected bool _BenchList;

        /// <summary>
        /// Structure interne : _innerValues trie les éléments par ordre de grandeur
        /// afin de faciliter le benched de la liste;
        /// </summary>
        protected SortedDictionary<T, int> _innerValues = new SortedDictionary<T, int>();

        /// <summary>
        /// _innerList keeps every added item in order, duplicates included, while _innerValues
        /// keeps one key per distinct item with its number of occurrences; every add or remove must
        /// update both.
        /// </summary>
        protected List<T> _innerList = new List<T>();

        /// <summary>
        /// Receives the keys in the sort order of _innerValues; implementations may rebuild
        /// _innerList from them.
        /// </summary>
        protected abstract void InternalProcess(SortedDictionary<T, int>.KeyCollection SortedkeyColl);

        public abstract void Add(T item);

        public abstract void Add(object item);

        public abstract void Add(string itemValeur);

        public GeneriqueBenchedList(bool pCompress, bool pBenchList)
        {
            this._Compress = pCompress;
            this._BenchList = pBenchList;
        }

        public GeneriqueBenchedList()
            : this(false, false)
        {
        }

        /// <summary>
        /// Method de beanched, analyse _innerValues afin de Positionner la propriete Benched des elements
        /// </summary>
        public void ProcessBench()
        {
            // With benching off, the list keeps its duplicates and no Benched flag is touched.
            if (!this._BenchList)
            {
                return;
            }
            SortedDictionary<T, int>.KeyCollection SortedkeyColl = _innerValues.Keys;

            InternalProcess(SortedkeyColl);
        }

        #region IList<T> Members

        public int IndexOf(T item)
        {
            return _innerList.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            _innerList.Insert(index, item);
            // Counted after insertion so _innerValues matches _innerList.
            Incremente(item);
        }

        public void RemoveAt(int index)
        {
            // Read before removal so the same item can be uncounted afterwards.
            T item = _innerList[index];
            _innerList.RemoveAt(index);
            Decremente(item);
        }

        public T this[int index]
        {
            get
            {
                return _innerList[index];
            }
            set
            {
                _innerList[index] = value;
            }
        }

        #endregion

        /// <summary>
        /// The first occurrence creates the key at 0 and then raises it to 1, so a stored count is
        /// never 0 after this call.
        /// </summary>
        protected void Incremente(T item)
        {
            if (!_innerValues.ContainsKey(item))
            {
                _innerValues.Add(item, 0);
            }

            _innerValues[item] = _innerValues[item] + 1;
        }

        protected void Decremente(T item)
        {
            if (!_innerValues.ContainsKey(item))
            {
                _innerValues.Add(item, 0);
                return;
            }

            // When the count reaches zero the key is dropped, so _innerValues.Keys lists only
            // items still present.
            _innerValues[item] = _innerValues[item] - 1;
            if (_innerValues[item] == 0)
            {
                _innerValues.Remove(item);
            }
        }

        #region ICollection<T> Members

        public void Clear()
        {
            // Both structures are cleared together to keep the counts consistent with the list.
            _innerValues.Clear();
            _innerList.Clear();
        }

        public bool Contains(T item)
        {
            return _innerList.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _innerList.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _innerList.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(T item)
        {
            // The count is lowered only when an occurrence was actually removed from the list.
            if (!_innerList.Remove(item))
            {
                return false;
            }
            Decremente(item);
            return true;
        }

        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            return _innerList.GetEnumerator();
        }

        #endregion

        public void Sort()
        {
            // Reorders the list with the default comparer of T; the occurrence counts are not
            // affected.
            _innerList.Sort();
        }
    }
}
