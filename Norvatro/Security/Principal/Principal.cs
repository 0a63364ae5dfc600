using System.Security.Principal;

namespace Norvatro.Security.Principal
{
	/// <summary>
	/// IPrincipal implementation without roles.
	/// </summary>
	public class Principal : IPrincipal
	{

		//
		// Variables
		//
		private IIdentity identity;

		//
		// Constructors
		//
		public Principal(IIdentity identity)
		{
			this.identity = identity;
		}


		//
		// IPrincipal implementation
		//
		public IIdentity Identity
		{
			get
			{
				return identity;
			}
		}

		public bool IsInRole(string role)
		{
			// Every role check returns false, so role-based authorization always denies this
			// principal.
			return false; // Will never be in a role
		}
	}
}
