/*
 * Resolves the caller's permission level for food benefit features by asking the security service
 * about named units within the business area given at construction. The public methods pick the
 * unit name and SecurityLevel, and GetPermissionLevel chooses the matching service query.
 */
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.SecurityController.Interface.Services;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers
{
    /// <summary>
    /// Helper class to grant permissions for certain Futures, using the Security Service.
    /// </summary>
    public class SecurityHelper
    {
        #region Local Member Data
        private ISecurityService _secService;
        private string _businessArea;
        #endregion Local Member Data

        #region Constructor
        public SecurityHelper(ISecurityService securityService, string businessArea)
        {
            _secService = securityService;
            _businessArea = businessArea;
        }
        #endregion Constructor

        #region Private Methods
        /// <summary>
        /// Execute, update and view each map to their own service query; any other SecurityLevel
        /// value leaves the result at Level.None.
        /// </summary>
        private TALMEBEX.Infrastructure.Interface.Level GetPermissionLevel(string unitName, SecurityLevel level)
        {
            TALMEBEX.Infrastructure.Interface.Level perm = TALMEBEX.Infrastructure.Interface.Level.None;
            switch (level)
            {
                case SecurityLevel.slExecute:
                    perm = _secService.GetExecutePermissionLevel(_businessArea, unitName);
                    break;
                case SecurityLevel.slUpdate:
                    perm = _secService.GetUpdatePermissionLevel(_businessArea, unitName);
                    break;
                case SecurityLevel.slView:
                    perm = _secService.GetViewPermissionLevel(_businessArea, unitName);
                    break;
            }

            return perm;
        }
        #endregion Private Methods

        #region Public Methods
        /// <summary>
        /// Defaults to a view check when no level is passed; FoodPackagePermissionLevel behaves the
        /// same way for the food package unit.
        /// </summary>
        public TALMEBEX.Infrastructure.Interface.Level GetBenefitBalancePermissionLevel(SecurityLevel level = SecurityLevel.slView)
        {
            return GetPermissionLevel("FD Get Balance", level);
        }

        public TALMEBEX.Infrastructure.Interface.Level FoodPackagePermissionLevel(SecurityLevel level = SecurityLevel.slView)
        {
            return GetPermissionLevel("FD Food Package", level);
        }

        // Permission of the current proration override GUI item when reissuing
        public TALMEBEX.Infrastructure.Interface.IUnitAccess GetReissueProrationPermissionLevel()
        {
            // Unlike the other methods, this asks for the unit's access object directly and does
            // not pass the business area.
            return _secService.GetUnitPermission("FD ReIssuance Current Proration Override"); 
        }
        #endregion Public Methods
    }
}
