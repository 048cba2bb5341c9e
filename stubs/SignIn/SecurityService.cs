// Stand-in for the permission service: the level and the executable units come from the shell's settings (PermissionLevel, UnitPermissions).
using System;
using System.Configuration;
using System.Linq;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.SecurityController.Interface.Services;

namespace TALMEBEX.Stubs.SignIn
{
    public class SecurityService : ISecurityService
    {
        public Level GetExecutePermissionLevel(string businessArea, string unitName)
        {
            return Granted(Level.Execute);
        }

        public Level GetUpdatePermissionLevel(string businessArea, string unitName)
        {
            return Granted(Level.Update);
        }

        public Level GetViewPermissionLevel(string businessArea, string unitName)
        {
            return Granted(Level.View);
        }

        /// <summary>A unit can be executed when UnitPermissions is missing or names it.</summary>
        public IUnitAccess GetUnitPermission(string unitName)
        {
            string units = ConfigurationManager.AppSettings["UnitPermissions"];
            return new UnitAccess { CanExecute = units == null || units.Split(',').Any(unit => unit.Trim() == unitName) };
        }

        /// <summary>The user's level (setting PermissionLevel, default Execute) when it reaches the one asked for, else None.</summary>
        private static Level Granted(Level asked)
        {
            string setting = ConfigurationManager.AppSettings["PermissionLevel"];
            Level level = setting == null ? Level.Execute : (Level)Enum.Parse(typeof(Level), setting, true);
            return level >= asked ? level : Level.None;
        }

        private class UnitAccess : IUnitAccess
        {
            public bool CanExecute { get; set; }
        }
    }
}
