/*
 * Contract for the service that works with a participant's EBT card. It reads what is on the
 * active card and writes benefits to it. It also exposes the send file and date, the latest
 * benefits and the last online result of those calls. Card contents, items to issue and items to
 * transfer are all dictionaries of IssuanceItem lists keyed by issuance period.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using EDISDataDefinitions;

namespace TALMEBEX.EBTServices.Interface.Services
{
    public interface ICardEBTService
    {   
        /// <summary>
        /// Success comes back as the bool, and the card contents come back through itemDict,
        /// grouped by issuance period.
        /// </summary>
        bool ReadActiveCard(out Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemDict);
        List<IssuanceDates> PeriodsForLastWrite { get; } 
        /// <summary>
        /// The out parameter ste carries an exception back to the caller alongside the bool result;
        /// forTransfer defaults to false.
        /// </summary>
        bool WriteToActiveCard(out Exception ste,bool forTransfer = false);
        bool VerifyActiveCardInReader();
        DateTime CurrentIssuanceDateTime { get; set; }
        cIncomeFamily CurrentIncomeFamily { get; set; }
        string XMLForCard { get; }
        bool HasCardBeenRead { get; }
        string SendFileToUse { get; }
        DateTimeOffset? SendDateToUse { get; }
        string SendFileAtStart { get; }
        DateTimeOffset? SendDateAtStart { get; }
        void SetAdjustmentSendFileAndDate(cEBTAdjustmentTransaction adjust, bool forStart = false);
        ClientList<BenefitsData> LatestBenefits { get; }
        bool ReadItemsOnCard();
        void Reset();
        bool CardReadSuccessfully { get; }
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsOnCard { get; }
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToIssue { get; set; }
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToTransfer { get; set; }
        List<long> UniqueBenefitIDsByDate(DateTime fdtu);
        void SetBenefitFamilyDataSetEntity(TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.cBenefitFamilyDatasetEntity benefitFamilyEntity);
        void SetEBTCardNr(decimal cardNr);
        cEBTCard CardUsed { get; }
        long ResendBenefits();
        bool LastCallSuccessful { get; }
        string LastOnlineResult { get; }
        bool ForceReadItemsOnCard();
    }
}
