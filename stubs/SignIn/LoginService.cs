// Stand-in for the sign-in service: the staff member and session settings come from the shell's settings (StaffId, DisconnectedLogin).
using System;
using System.Configuration;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.LoginController.Interface.Services;

namespace TALMEBEX.Stubs.SignIn
{
    public class LoginService : ILoginService
    {
        public Guid GetStfpID()
        {
            string staffId = ConfigurationManager.AppSettings["StaffId"];
            return staffId == null ? Guid.Empty : new Guid(staffId);
        }

        public cUserApplicationSettings GetUserApplicationSetting()
        {
            string disconnected = ConfigurationManager.AppSettings["DisconnectedLogin"];
            return new cUserApplicationSettings { IsDisconnectedLogin = disconnected != null && bool.Parse(disconnected) };
        }
    }
}
