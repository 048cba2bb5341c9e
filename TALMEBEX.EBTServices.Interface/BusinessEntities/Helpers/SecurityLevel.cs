/*
 * Names three access levels: execute, update and view.
 */
using System.Security;
namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers
{
    public enum SecurityLevel
    {
        slExecute,
        slUpdate,
        slView
    }
}
