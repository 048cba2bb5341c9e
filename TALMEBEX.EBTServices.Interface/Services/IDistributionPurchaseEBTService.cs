/*
 * Contract for tracking food purchased against a family's issuances. Pending new and deleted
 * participant issuances are collected through the add and remove methods, then saved or rolled
 * back together with the purchased food. For a single IssuanceItem it reports new, net new,
 * previous, total and returned quantities, distributions and what is still undistributed. It also
 * exposes the items to issue and on the card, grouped by issuance period.
 */
using System.Collections.Generic;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;

namespace TALMEBEX.EBTServices.Interface.Services
{
    public interface IDistributionPurchaseEBTService
    {
        void Reset();
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToIssue { get; }
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsOnCard { get; }
        ClientList<cParticipantEBTIssuance> NewIssuances { get; }
        ClientList<cParticipantEBTIssuance> DeletedIssuances { get; }
        void AddToDeletedIssuances(cParticipantEBTIssuance issuance);
        void AddToNewIssuances(cParticipantEBTIssuance issuance);
        void RemoveFromDeletedIssuances(cParticipantEBTIssuance issuance);
        void ClearNewAndDeletedIssuances();
        bool SavePurchasedFood();
        void RollbackPurchasedFood();
        bool IsItemInIssuance(IssuanceItem item);
        /// <summary>
        /// The bool gives the outcome, and any alerts come back through the out list.
        /// </summary>
        bool ValidateItemsToIssue(out ClientList<Alert> alerts);
        Dictionary<IssuanceDates, ClientList<EUBalanceToIssueItem>> EUBalanceToIssueItems { get; }
        bool HasNewIssuances { get; }
        ClientList<cParticipantEBTIssuance> AllIssuances { get; }
        decimal GetNewPurchases(IssuanceItem item);
        decimal GetNetNewPurchases(IssuanceItem item);
        decimal GetPreviousPurchases(IssuanceItem item);
        decimal GetReturnedFormula(IssuanceItem item);
        decimal GetTotalPurchases(IssuanceItem item);
        decimal GetTotalDistributions(IssuanceItem item);
        decimal GetUndistributedQuantity(IssuanceItem item);
        decimal GetUndistributedQuantityForParticipants(IssuanceItem item);
        decimal GetPurchasedFoodQuantity(IssuanceItem compItem);
        /// <summary>
        /// The purchased quantity is optional and defaults to null when only the item is passed.
        /// </summary>
        void UpdatePurchasedFood(IssuanceItem compItem, decimal? newPurchasedQuantity = null);
        void ClearPurchasedFood();
        void RemoveAllPurchasedFood();
        bool AllowDirectShip { get; }
        void UpdateBenefitFamily();
    }
}
