using System;
using System.Data;

namespace Mivirio.Relational
{
	/// <summary>
	/// Used in the CommandCreated event of the IDBRelationalSource interface
	/// </summary>
    public class CommandEventArgs : EventArgs
    {
        private IDbCommand cmd;
        /// <summary>
        /// Cmd returns the same command object passed here, not a copy.
        /// </summary>
        public CommandEventArgs(IDbCommand cmd)
        {
            this.cmd = cmd;
        }
		
		public IDbCommand Cmd
		{
			get
			{
				return cmd;
			}
		}
    }
}
