using System;
using System.Collections.Generic;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.Apps4.Core.Acces;

namespace Norvatro.Norverex.Apps4.Core.Common
{
    /// <summary>
    /// Liste de Label pour dictionnaire benched
    /// </summary>
    public class LabelBenchedList : GeneriqueBenchedList<ILabel>
    {
        /// <summary>
        /// Benching is off for this overload, so repeated values are stored only once.
        /// </summary>
        public LabelBenchedList(bool pCompress)
            : base(pCompress, false)
        {
        }

        public LabelBenchedList(bool pCompress, bool pBenched)
            : base(pCompress, pBenched)
        {
        }

        /// <summary>
        /// Null is ignored; a non-null label is appended and counted even if an equal one is
        /// already present.
        /// </summary>
        public override void Add(ILabel item)
        {
            if (item == null)
            {
                return;
            }

            base._innerList.Add(item);
            Incremente(item);
        }

        /// <summary>
        /// Anything that is not an ILabel is ignored without error.
        /// </summary>
        public override void Add(Object item)
        {
            if (!(item is ILabel))
            {
                return;
            }
            this.Add((ILabel)item);
        }

        public override void Add(string itemValeur)
        {
            // Si la valeur de la string est vide ou null on quitte
            if (string.IsNullOrEmpty(itemValeur))
            {
                return;
            }
            // Si il est déjà dans la liste on quitte
            ILabel tlabel = Get(itemValeur);
            // With benching on, repeats are still added so their count reflects how often the
            // value occurs; with it off, only the first occurrence is kept.
            if (tlabel != null && !_BenchList)
            {
                return;
            }

            this.Add(new LabelBase(itemValeur));
        }

        /// <summary>
        /// Positionne la propriété benched sur les Label
        /// </summary>
        /// <param name="SortedkeyColl"></param>
        protected override void InternalProcess(System.Collections.Generic.SortedDictionary<ILabel, int>.KeyCollection SortedkeyColl)
        {
            // La nouvelle liste trié
            this._innerList.Clear();
            //in memory compressed compares uncompressed
            foreach (ILabel label in SortedkeyColl)
            {
                // The list is rebuilt with one entry per distinct label, in sorted key order, so
                // duplicates disappear after benching.
                this._innerList.Add(label);

                int tSize = 0;
                int tCount = this._innerValues[label];

                //Les labels qui n'apparaissent qu'une fois sont forcement non bench.
                if (tCount != 1)//Le Label n'as pas l'air pa courant
                {
                    if (_Compress)
                    {
                        tSize = DumpHelper.Compress(label.Valeur).Length;
                    }
                    else
                    {
                        tSize = label.Valeur.Length;
                    }
                    // Bench when repeating the value costs more than storing it once plus
                    // references, e.g. count 3 and size 10: 30 > 2*3+10+3 = 19, benched; count 2
                    // and size 4: 8 > 11 fails.
                    if ((tCount * tSize) > (2 * tCount + tSize + 3))
                    {
                        label.Benched = true;
                    }
                }
            }
        }

        public ILabel Get(string pValeur)
        {
            string tClean = DumpHelper.Clean(pValeur, true);
            // Linear scan over the distinct labels comparing with the cleaned value; returns null
            // when nothing matches.
            foreach (ILabel label in base._innerValues.Keys)
            {
                if (label.Valeur.Equals(tClean))
                {
                    return label;
                }
            }
            return null;
        }

        public override void BuildIndex()
        {
            // With benching off every label gets its position as Index; with it on, only benched
            // labels are indexed, at their position in the deduplicated sorted list.
            for (int iArcIndex = 0; iArcIndex < this._innerList.Count; iArcIndex++)
            {
                if (!this._BenchList || this[iArcIndex].Benched)
                {
                    this[iArcIndex].IsIndexed = true;
                    this[iArcIndex].Index = iArcIndex;
                }
            }
        }
    }
}
