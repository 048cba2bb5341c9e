/*
 * Inherits the interface-level UIExtensionSiteNames unchanged, exposing it under this namespace.
 */
namespace TALMEBEX.EBTServices.Constants
{
    public class UIExtensionSiteNames : TALMEBEX.EBTServices.Interface.Constants.UIExtensionSiteNames
    { 

    }
}
