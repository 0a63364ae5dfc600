/*
 * Label built on IndexedBase whose text is Valeur, with instances ordered by comparing that text.
 */
using System;
using Norvatro.Norverex.Apps4.Core.Common;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
	/// <summary>
	/// Description résumée de LabelBase.
	/// </summary>
	public class LabelBase : IndexedBase,ILabel,IComparable
	{
		#region Private Datas

		private string _Valeur=null;
		private bool _Benched=false;
		#endregion

		#region Properties
		public string Valeur
		{
			get
			{
				return _Valeur;
			}
			set
			{
				_Valeur = value;
			}
		}
		public bool Benched
		{
			get
			{
				return _Benched;
			}
			set
			{
				_Benched = value;
			}
		}

		#endregion


		public LabelBase()
		{
		}
		/// <summary>
		/// Passes the input through DumpHelper.Clean first; the Valeur setter and the parameterless
		/// constructor skip that call, leaving Valeur as given or null.
		/// </summary>
		public LabelBase(string pValeur)
		{
			_Valeur = DumpHelper.Clean(pValeur, true);
		}
		~LabelBase()
		{
		}




		public override void Dispose()
		{
		}

		#region IComparable Membres

		/// <summary>
		/// A non-ILabel argument throws InvalidCastException, and a null argument fails on
		/// label.Valeur; a null Valeur sorts before any string in this culture-sensitive
		/// comparison.
		/// </summary>
		public int CompareTo(object obj)
		{
			ILabel label = (ILabel)obj;
			return string.Compare(Valeur, label.Valeur);
		}
		#endregion
	}
}
