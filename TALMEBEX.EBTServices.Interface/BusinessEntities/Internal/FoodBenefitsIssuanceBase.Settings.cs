/*
 * Exposes issuance settings for the partial class: whether the current card still has remote
 * issuances pending for the current period, read-only pass-throughs to system parameters and a
 * security permission, and a field-backed auto-reload flag.
 */
using System.Data;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
	public partial class FoodBenefitsIssuanceBase 
	{
        /// <summary>
        /// False when there is no card; otherwise true if any remote issuance with status "NOTS" or
        /// "AVAL" has a food item first used on or after CurrentPeriodIssuanceDate.
        /// </summary>
        protected bool PendingRemoteIssuances
        {
            get
            {
                bool result = false;

                // The active card wins; the hot card is checked only when no active card exists.
                cEBTCard card = 
                    CurrentActiveCard != null ? CurrentActiveCard : CurrentHotCard;
                
                if (card != null)
                {
                    // FirstOrDefault stops at the first match, so only existence matters; one
                    // "AVAL" issuance with a qualifying food item gives true.
                    result = (from ri in card.cEBTRemoteIssuanceList.Cast<cEBTRemoteIssuance>()
                              where(ri.StatusCd == "NOTS"
                                    || ri.StatusCd == "AVAL")
                              from rf in ri.cEBTRemoteIssuedFoodList.Cast<cEBTRemoteIssuedFood>()
                              where(rf.FirstUseDtDate >= CurrentPeriodIssuanceDate)
                              select rf)
                              .FirstOrDefault() != null;
                }

                return result;
            }
        }

        public bool IsProrationAllowed
        {
            get { return SysParams.FIProrateAllowed; }
        }

        public bool ProrationOverride
        {
            get { return SysParams.FIProrateOverride; }
        }

        public bool IsProrationAlwaysOriginal
        {
            get { return SysParams.IsReIssueProrationOriginal; }
        }

        public bool IsReIssueProrationCurrent
        {
            get { return SysParams.IsReIssueProrationCurrent; }
        }

        public int NumberofDaysBeforeArchivingEBTData
        {
            get { return SysParams.NumberofDaysBeforeArchivingEBTData; }
        }

        public bool IsRollingCycle
        {
            get { return SysParams.IsRollingIssuanceCycle; }
        }

        public bool IsCalendarCycle
        {
            get { return SysParams.IsCalendarIssuanceCycle; }
        }

        public string HeadofHouseholdLabelToUse
        {
            get { return SysParams.HeadofHouseholdLabelToUse; }
        }

        public bool ReissueProrationPermission
        {
            // _csSecurity is queried on every read, and only CanExecute is returned.
            get { return _csSecurity.GetReissueProrationPermissionLevel().CanExecute;}
        }

        public bool AutoReload
        {
            get { return _autoReload; }
            set { _autoReload = value; }
        }
	}
}
