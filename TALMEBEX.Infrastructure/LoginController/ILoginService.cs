using System;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.LoginController.Interface.Services
{
    /// <summary>The signed-in staff member and the application settings of the session.</summary>
    public interface ILoginService
    {
        Guid GetStfpID();

        cUserApplicationSettings GetUserApplicationSetting();
    }
}
