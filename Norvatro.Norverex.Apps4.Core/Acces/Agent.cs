namespace Norvatro.Norverex.Apps4.Core.Acces
{
	/// <summary>
	/// Description résumée de Agent.
	/// </summary>
	public class Agent : LabelBase,IAgent
	{
		/// <summary>
		/// Valeur holds the cleaned form of pValeur, not the raw argument.
		/// </summary>
		public Agent(string pValeur):base(pValeur){}
	}
}
