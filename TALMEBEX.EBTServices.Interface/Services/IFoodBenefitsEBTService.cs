/*
 * Contract for building a benefit family's food issuances. It exposes the current benefit and
 * income family, the proration and cycle settings that apply, and the alerts raised. It flags new,
 * removed, changed, reissued or forced-reissue benefits. InitializeIssuances builds the issuances
 * and RemoveAllNewIssuances discards new ones.
 */
using System;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;

namespace TALMEBEX.EBTServices.Interface.Services
{
    public interface IFoodBenefitsEBTService
    {
        cBenefitFamily CurrentBenefitFamily { get; }
        cIncomeFamily CurrentIncomeFamily { get; set; }
        bool IsProrationAllowed { get; }
        bool ProrationOverride { get; }
        bool IsProrationAlwaysOriginal { get; }
        bool IsReIssueProrationCurrent { get; }
        bool ReissueProrationPermission { get; }
        int NumberofDaysBeforeArchivingEBTData { get; }
        bool IsRollingCycle { get; }
        bool IsCalendarCycle { get; }
        string HeadofHouseholdLabelToUse { get; }
        ClientList<Alert> CurrentAlerts { get; }
        bool HaveAlerts { get; }
        bool CanAddExtraMonth { get; }
        bool HasNewBenefits { get; }
        bool HasRemovedBenefits { get; }
        bool HasChangedBenefits { get; }
        bool HasReissuedBenefits { get; }
        bool HasForcedReissue { get; }
        bool PreCertifiedIssuanceCreated { get; }
        void Reset();
        /// <summary>
        /// All four switches default to false, so a plain call sets none of the override, original,
        /// no-new-issuance or package-switch options.
        /// </summary>
        void InitializeIssuances(bool selectedOverride = false, bool selectedOriginal = false, 
            bool noNewIssuances = false, bool packageSwitchCheck = false);
        bool AutoReload { get; set; }
        void RemoveAllNewIssuances();
        bool IsParticipantUnavailable(cParticipant part, DateTime firstDate);
    }
}
