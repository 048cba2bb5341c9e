/*
 * Inherits the interface-level EventTopicNames unchanged, exposing it under this namespace.
 */
namespace TALMEBEX.EBTServices.Constants
{
    public class EventTopicNames : TALMEBEX.EBTServices.Interface.Constants.EventTopicNames
    {
    }
}
