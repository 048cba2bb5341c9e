/*
 * Refines the current period's issuance items for a distribution purchase and totals the
 * adjustments that affect an item. Items found on the card from the last issuance, and items just
 * bought, are merged into that period's list. Undistributed purchase quantities are then
 * subtracted from matching items. The merge and the subtraction both look up the dictionary entry
 * keyed by an IssuanceDates built from CurrentPeriodIssuanceDate, and both leave the dictionary
 * unchanged when that key is absent. RefreshFoodItems nulls the stored bundle, item and purchase
 * fields and raises the issuance-changed event.
 */
using System;
using System.Collections.Generic;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using System.Linq;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices
{
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
    {
        /// <summary>
        /// Totals adjustment quantities for one item from active or hot cards, counting only food
        /// rows with the item's container ID, the exact first and last period dates, and a
        /// quantity.
        /// </summary>
        private void FindTotalAdjustments(IssuanceItem item, out decimal adjQty, out decimal manAdjQty)
        {
            // Both outputs start at zero, so an empty match gives zero rather than an unassigned
            // value.
            adjQty = 0;
            manAdjQty = 0;

            cEBTIssuance lastIssuance = FindLastEBTIssuance(item.PeriodDates.FirstDate, false, false);

            // Get All MAN adjustments
            manAdjQty = (from c in
                            (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                             where card.IsAnActiveCard || card.IsAHotCard
                             from adjust in card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                             select new { card, adjust })
                         where c.adjust.TransTypeCd.Trim() == "MAN"
                         from food in c.adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                         where food.PCon_ID == item.ContainerID
                         && food.FirstUseDtAsSaved.HasValue && food.LastUseDtAsSaved.HasValue
                         && food.FirstUseDtAsSaved.Value.Date == item.PeriodDates.FirstDate
                         && food.LastUseDtAsSaved.Value.Date == item.PeriodDates.LastDate
                         && food.Quantity.HasValue
                         select food).Sum(ff => ff.Quantity.Value);

            // Without a last issuance there is no date to bound the search, so adjQty stays zero.
            if (null != lastIssuance)
            {
                DateTime lastIssueDateTime = lastIssuance.IssueDt.DateTime;



                // Every type except CRDB is counted here, MAN included, so a MAN adjustment dated
                // on or after the last issue counts in both totals. For example, a MAN of 2 and
                // another adjustment of 3, both after the issue, give manAdjQty 2 and adjQty 5.
                // Adjustments without a transaction date are skipped.
                adjQty = (from c in
                                 (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                                  where card.IsAnActiveCard || card.IsAHotCard
                                  from adjust in card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                                  select new { card, adjust })
                             where c.adjust.TransTypeCd.Trim() != "CRDB"
                              && c.adjust.TransactionDt.HasValue
                              && c.adjust.TransactionDt.Value.DateTime >= lastIssueDateTime
                             from food in c.adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                             where food.PCon_ID == item.ContainerID
                              && food.FirstUseDtAsSaved.HasValue && food.LastUseDtAsSaved.HasValue
                              && food.FirstUseDtAsSaved.Value.Date == item.PeriodDates.FirstDate
                              && food.LastUseDtAsSaved.Value.Date == item.PeriodDates.LastDate
                              && food.Quantity.HasValue
                             select food).Sum(ff => ff.Quantity.Value);
            }

        }


        /// <summary>
        /// This merges additional items from other sources.
        /// </summary>
        /// <param name="itemsToCheck"></param>
        private void AddAdditionalItemsToIssuanceItems(Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemsToCheck)
        {
            DateTime periodStartDate = CurrentPeriodIssuanceDate;
            // Built the same way as the key in ApplyUndistributedQuantitiesToIssuance, so both
            // methods work on the same dictionary entry.
            IssuanceDates currentPeriod = new IssuanceDates(periodStartDate, "");
            if (itemsToCheck.ContainsKey(currentPeriod))
            {
                // This is the stored list itself, so the AddRange calls below change the
                // dictionary entry before it is replaced.
                List<IssuanceItem> itemsToIssue = itemsToCheck[currentPeriod];

                // get those items that were bought last time
                List<IssuanceItem> currentItemsFromCard = new List<IssuanceItem>();
                if (this.ItemsOnCard.ContainsKey(currentPeriod))
                    currentItemsFromCard.AddRange(this.GetItemsFromLastIssuance(currentPeriod.FirstDate));

                // remove those items that are in the base
                List<IssuanceItem> itemsToAdd = (from ii in currentItemsFromCard.Except(itemsToIssue)
                                                 select new IssuanceItem(ii, 0)).ToList();

                // add them to the base items - required as "Bundles" have been made
                itemsToIssue.AddRange(itemsToAdd);

                // now get those items that were just bought
                itemsToAdd = (from pi in this.CurrentPurchaseInfoList.Where(pi => pi.HasAnyPurchases)
                              select new IssuanceItem(pi.ItemForPurchase, 0)).ToList().Except(itemsToIssue).ToList();

                // add them to the base items - required as "Bundles" have been made
                itemsToIssue.AddRange(itemsToAdd);


                // Called after both merges so the update sees the full item list.
                base.UpdateABCCBCItemsToItems(periodStartDate, itemsToIssue, true);

                // Replaces the entry with a new list sorted by CatSubCatCode.
                itemsToCheck[currentPeriod] = new ClientList<IssuanceItem>(itemsToIssue.OrderBy(ii => ii.CatSubCatCode));
            }
        }

        /// <summary>
        /// Apply any undistributed items to the issuance items
        /// </summary>
        private void ApplyUndistributedQuantitiesToIssuance(Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemsToCheck)
        {
            IssuanceDates currentPeriod = new IssuanceDates(this.CurrentPeriodIssuanceDate, "");
            List<PurchaseInfo> undistPurchaseInfo = this.CurrentPurchaseInfoList.FindAll(pi => pi.UndistributedQuantity > 0);
            if (itemsToCheck.ContainsKey(currentPeriod) && undistPurchaseInfo.Count > 0)
            {
                List<IssuanceItem> itemsToIssue = itemsToCheck[currentPeriod];

                foreach (PurchaseInfo info in undistPurchaseInfo)
                {
                    // Only the first item with the same dates and a positive quantity is used, so
                    // any undistributed amount it cannot cover stays on the purchase info.
                    IssuanceItem item = itemsToIssue.Find(ii => ii.EqualsDates(info.ItemForPurchase) && ii.Quantity > 0);
                    if (null != item)
                    {
                        // Takes the smaller of the two quantities. With an item quantity of 3 and
                        // an undistributed quantity of 5, 3 is used, leaving the item at 0 and the
                        // info at 2.
                        decimal qtyToUse = item.Quantity >= info.UndistributedQuantity ? info.UndistributedQuantity : item.Quantity;
                        item.Quantity -= qtyToUse;
                        info.UndistributedQuantity -= qtyToUse;
                    }
                }

            }

        }


        private void RefreshFoodItems(cParticipantEBTIssuance changedIssuance, bool wasAdded)
        {
            // The bundles are nulled on every call, but the other fields are nulled only when
            // HasItemsToIssue is true.
            _currentBundles = null;

            if (HasItemsToIssue)
            {
                _itemsToIssue = null;
                _eUBalanceToIssueItems = null;
                _purchaseInfos = null;
                 _purchasedFood = null;
            }

            // The event is raised only for a non-null issuance, passing wasAdded along with it.
            if (null != changedIssuance)
            {
                OnIssuanceChanged(this, new TALMEBEX.Infrastructure.Interface.EventArgs<cParticipantEBTIssuance, bool>(changedIssuance, wasAdded));
            }
        }
    }
}
