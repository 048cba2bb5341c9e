using TALMEBEX.Infrastructure.Interface;

namespace TALMEBEX.SecurityController.Interface.Services
{
    /// <summary>The signed-in user's permissions on the units of a business area.</summary>
    public interface ISecurityService
    {
        Level GetExecutePermissionLevel(string businessArea, string unitName);

        Level GetUpdatePermissionLevel(string businessArea, string unitName);

        Level GetViewPermissionLevel(string businessArea, string unitName);

        IUnitAccess GetUnitPermission(string unitName);
    }
}
