using Microsoft.Practices.CompositeUI;
using InfrastructureWorkspaceNames = TALMEBEX.Infrastructure.Interface.Constants.WorkspaceNames;

namespace TALMEBEX.EBTServices.Interface.Constants
{
	/// <summary>
	/// Derives from the infrastructure workspace names, so one type reaches both shared and module
	/// workspaces.
	/// </summary>
	public class WorkspaceNames : InfrastructureWorkspaceNames
	{
		/// <summary>
        /// Initializes a new instance of the <see cref="WorkspaceNames"></see> class.
        /// </summary>
		public WorkspaceNames()
		{

		}
	}
}
