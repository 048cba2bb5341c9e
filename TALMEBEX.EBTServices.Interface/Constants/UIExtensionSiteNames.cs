using InfrastructureUIExtensionSiteNames = TALMEBEX.Infrastructure.Interface.Constants.UIExtensionSiteNames;

namespace TALMEBEX.EBTServices.Interface.Constants
{
	/// <summary>
	/// Derives from the infrastructure site names, so one type reaches both shared and module UI
	/// sites.
	/// </summary>
	public class UIExtensionSiteNames : InfrastructureUIExtensionSiteNames
	{
		/// <summary>
        /// Initializes a new instance of the <see cref="UIExtensionSiteNames"></see> class.
        /// </summary>
		public UIExtensionSiteNames()
		{

		}
	}
}
