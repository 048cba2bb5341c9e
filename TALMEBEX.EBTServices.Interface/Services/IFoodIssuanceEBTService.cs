/*
 * Contract for issuing benefits to a family's EBT card. It exposes the current benefit and income
 * family, the active and hot cards, and whether the session is online or offline. It also exposes
 * what is on the card and what is waiting to transfer. IssueBenefits carries out the issue with
 * its override, mailing and adjustment reasons.
 */
using System;
using System.Collections.Generic;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using EDISDataDefinitions;

namespace TALMEBEX.EBTServices.Interface.Services
{
    public interface IFoodIssuanceEBTService
    {
        cBenefitFamily CurrentBenefitFamily { get; }
        cIncomeFamily CurrentIncomeFamily { get; }
        void ResetCardService();
        /// <summary>
        /// The three reason strings default to empty, the two manual adjustment fields default to
        /// null, and forTransfer defaults to false.
        /// </summary>
        bool IssueBenefits(string issueOverrideReason = "", string reissueOverrideReason = "",
            string cardMailedReason = "", string manAdjustReasonCode = null, 
            string manAdjustReasonComment = null, bool forTransfer = false);
        bool HasCardBeenRead { get; }
        bool ReadItemsOnCard();
        bool HasNewBenefits { get; }
        bool AnyTransfersPending { get; }
        bool HasAnythingToWrite { get; }
        Guid CurrentStfpID { get; }
        string IssuanceDescriptionForSignature { get; }
        ClientList<BenefitsData> LatestBenefits { get; }
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToTransfer { get; }
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> DisplayItemsToTransfer { get; }
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsOnCard { get; }
        DateTime CurrentPeriodIssuanceDate { get; }
        cEBTCard MostRecentActiveCard { get; }
        cEBTCard MostRecentHotCard { get; }
        cEBTCard CurrentActiveCard { get; }
        cEBTCard CurrentHotCard { get; }
        bool IsOffline { get; }
        bool IsOnline { get; }
        /// <summary>
        /// Returns whether quantities changed, with participantLeft as a second out flag.
        /// </summary>
        bool ItemsToIssueQuantitiesChanged(out bool participantLeft);
        bool TransferDatePending(DateTime firstDate);
        List<IssuanceDates> PendingTransferDates { get; }
        /// <summary>
        /// firstDate picks the period; skipREMO defaults to true.
        /// </summary>
        cEBTIssuance LatestIssuance(DateTime firstDate, bool skipREMO = true);
        void Reset();
        bool DoesTransferRequireCardRead { get; }
    }
}
