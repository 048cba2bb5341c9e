/*
 * Inherits the interface-level CommandNames unchanged, exposing it under this namespace.
 */
namespace TALMEBEX.EBTServices.Constants
{
    public class CommandNames : TALMEBEX.EBTServices.Interface.Constants.CommandNames
    {
    }
}
