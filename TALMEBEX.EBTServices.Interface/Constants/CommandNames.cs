using Microsoft.Practices.CompositeUI;
using InfrastructureCommandNames = TALMEBEX.Infrastructure.Interface.Constants.CommandNames;

namespace TALMEBEX.EBTServices.Interface.Constants
{
	/// <summary>
	/// Derives from the infrastructure command names, so callers reach shared and module names
	/// through this one type.
	/// </summary>
	public class CommandNames : InfrastructureCommandNames
	{
		/// <summary>
        /// Initializes a new instance of the <see cref="CommandNames"></see> class.
        /// </summary>
		public CommandNames()
		{

		}
	}
}
