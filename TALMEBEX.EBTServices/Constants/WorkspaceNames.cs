/*
 * Inherits the interface-level WorkspaceNames unchanged, exposing it under this namespace.
 */
namespace TALMEBEX.EBTServices.Constants
{
    public class WorkspaceNames : TALMEBEX.EBTServices.Interface.Constants.WorkspaceNames
    {
    }
}
