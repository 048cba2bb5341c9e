/*
 * Collects food to transfer for one benefit period into a caller-supplied list, keyed by container
 * ID and period dates. Entries are keyed this way so a repeated container adds to one entry
 * instead of duplicating. The hot-card path takes foods from that card's latest issuance for the
 * period and lowers each entry by purchases found against the card. The active-card path copies
 * the period's entries from ItemsOnCard and adds back returned formula. It then works out how much
 * was bought from the card and records it through DistService. Both add-methods change the
 * caller's list in place, and the two helper methods feed the active-card purchase arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using TALMEBEX.EBTServices.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.ClinicServicesDataModule.Interface;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.LAClinicCountiesController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.LoginController.Interface;

namespace TALMEBEX.EBTServices
{
    /// <summary>
    /// Service functions specific to Food Benefits Issuance Add
    /// </summary>
    public partial class FoodIssuanceEBTService : FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
    {
        #region Hot Card

        /// <summary>
        /// Merges the hot card's food for the period into foodToTransfer, using only issuances
        /// saved on the latest issue date among those whose unique issuance starts on the period's
        /// first date.
        /// </summary>
        private void AddHotCardFoodToTransfer(IssuanceDates periodDates, cEBTCard hotCard, List<IssuanceItem> foodToTransfer)
        {
            // This date match uses only the unique issuance's first-use date, while the foods
            // below are filtered on both first and last use dates.
            DateTimeOffset? lastIssueDate = (from issue in hotCard.cEBTIssuanceList.Cast<cEBTIssuance>()
                         from unique in issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                         select new { issue, unique } into per
                         where per.unique.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date
                         orderby per.issue.IssueDtAsSaved
                         descending
                         select per.issue.IssueDtAsSaved).FirstOrDefault();
            
            // When no issue date is found for the period, nothing is added.
            if (lastIssueDate.HasValue)
            {
                // Several issuances can share the same saved issue date, so every one of them
                // contributes its matching foods.
                foreach (cEBTIssuedFood food in (from issue in hotCard.cEBTIssuanceList.Cast<cEBTIssuance>()
                                                    where issue.IssueDtAsSaved == lastIssueDate.Value
                                                    from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                                                    select new {issue, food} into cb
                                                    where cb.food.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date
                                                    && cb.food.LastUseDtAsSaved.Date == periodDates.LastDate.Date
                                                    select cb.food).ToList<cEBTIssuedFood>())
                {
                    // Entries match on both container and period, so the same container in another
                    // period stays a separate entry.
                    IssuanceItem item = foodToTransfer.Find(ef => ef.ContainerID == food.PCon_ID &&
                        ef.PeriodDates.Equals(periodDates));
                    if (item != null)
                    {
                        item.Quantity += food.Quantity;
                    }
                    else
                    {
                        // When ItemFromIssuedFood returns null the food is skipped and nothing is
                        // subtracted.
                        item = ItemFromIssuedFood(food);
                        if (item != null)
                        {
                            foodToTransfer.Add(item);
                        }
                    }

                    if (item != null)
                    {
                        // Hot-card purchases for the entry are subtracted after every merged food,
                        // whether the entry was new or already in the list.
                        item.Quantity -= FindARFPurchaseForTransfer(item, hotCard);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the active card's food for the period and records how much was bought from the
        /// card; does nothing when there is no active card or ItemsOnCard has no entry for the
        /// period.
        /// </summary>
        private void AddActiveCardFoodToTransfer(IssuanceDates periodDates, List<IssuanceItem> foodToTransfer)
        {
            if (CurrentActiveCard != null)
            {
                // Finds the latest issuance by IssueDt that holds any food for this period. When
                // there is none, it is null, so the helpers below return 0 issued and count manual
                // adjustments from any date.
                var lastActiveIssue = (from issue in CurrentActiveCard.cEBTIssuanceList.Cast<cEBTIssuance>()
                                       from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                                       select new { issue, food } into cb
                                       where cb.food.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date
                                       && cb.food.LastUseDtAsSaved.Date == periodDates.LastDate.Date
                                       orderby cb.issue.IssueDt
                                       descending
                                       select cb.issue).FirstOrDefault();
                if (ItemsOnCard.ContainsKey(periodDates))
                {
                    foreach (IssuanceItem food in ItemsOnCard[periodDates])
                    {
                        //find the item in our pending transfer list
                        IssuanceItem item = foodToTransfer.Find(ef => ef.ContainerID == food.ContainerID &&
                            ef.PeriodDates.Equals(periodDates));
                        if (item != null)
                        {
                            item.Quantity += food.Quantity;
                        }
                        else
                        {
                            // Builds a new entry from the on-card item instead of adding that item
                            // itself to the list.
                            item = new IssuanceItem(food);
                            if (item != null)
                            {
                                foodToTransfer.Add(item);
                            }
                        }
                        if (item != null)
                        {
                            // handle returned formula
                            decimal refund = FindReturnedFormulaForTransfer(item, CurrentActiveCard);
                            // Returned formula on the active card is added back to the transfer
                            // quantity.
                            item.Quantity += refund;
                            // Now determine the amount of issuance food on the card
                            decimal issuanceFoodQuantity = GetQuantityFromIssuance(item, lastActiveIssue);
                            decimal carryOver = GetCBCForActiveCard(food, lastActiveIssue);
                            // Purchases equal what was issued plus carried-over adjustments minus
                            // what is still on the card, using the on-card quantity rather than
                            // the merged entry. For example, 4 issued plus 1 adjusted with 2
                            // remaining gives 3.
                            decimal cardPurchasesQuantity = (issuanceFoodQuantity + carryOver) - food.Quantity;
                            decimal pendingPurchaseQuantity = DistService.GetPurchasedFoodQuantity(item);
                            // The purchase amount is added to any quantity DistService already
                            // holds for the entry; for example, 2 pending plus 3 gives 5.
                            pendingPurchaseQuantity += cardPurchasesQuantity;
                            // A total of zero or less, as when the card shows more than was
                            // issued, is not written and the stored value is left as it was.
                            if (pendingPurchaseQuantity > 0)
                            {
                                DistService.UpdatePurchasedFood(item, pendingPurchaseQuantity);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Find the amount of food in the local variable that matches this issue
        /// </summary>
        /// <param name="item">This is the item to check.</param>
        /// <param name="issue">This is the issue to check against.</param>
        /// <returns>This is the amount of food from that issue.</returns>
        private decimal GetQuantityFromIssuance(IssuanceItem item, cEBTIssuance issue)
        {
            // This stays 0 when there is no issuance or no food line for this container and
            // period.
            decimal returnVal = 0;

            if (issue != null)
            {
                // Only the first matching food line counts; a second line for the same container
                // and period is not added.
                var foodOnIssuance = (from issueFood in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                                      where issueFood.FirstUseDtAsSaved.Date == item.PeriodDates.FirstDate.Date
                                      && issueFood.LastUseDtAsSaved.Date == item.PeriodDates.LastDate.Date
                                      && issueFood.PCon_ID == item.ContainerID
                                      select issueFood).FirstOrDefault();
                if (foodOnIssuance != null)
                {
                    returnVal = foodOnIssuance.Quantity;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Get the CBC for the dates.
        /// </summary>
        /// <param name="item">This is the item to check.</param>
        /// <param name="latestActiveIssue">This is the latest active issue date so we don't
        /// go farther back than we have to.</param>
        private decimal GetCBCForActiveCard(IssuanceItem item, cEBTIssuance latestActiveIssue)
        {
            // With no latest issuance, adjustments from any date qualify.
            DateTime earliestDtToCheck = DateTime.MinValue;
            if (latestActiveIssue != null)
            {
                earliestDtToCheck = latestActiveIssue.IssueDt.DateTime;
            }
            // Sums quantities from the active card's "MAN" adjustment transactions dated strictly
            // after the latest issuance's date and time, for this container and period.
            // Adjustments lacking a transaction date, use dates or quantity are skipped, and no
            // match gives 0.
            return (from adjust in CurrentActiveCard.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                    where adjust.TransTypeCd.Trim() == "MAN"
                    && adjust.TransactionDt.HasValue
                    && adjust.TransactionDt.Value.DateTime > earliestDtToCheck
                    from adjFood in adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                    select new { adjust, adjFood } into c
                    where c.adjFood.FirstUseDtAsSaved.HasValue && c.adjFood.FirstUseDtAsSaved.Value.Date == item.PeriodDates.FirstDate.Date
                    && c.adjFood.LastUseDtAsSaved.HasValue && c.adjFood.LastUseDtAsSaved.Value.Date == item.PeriodDates.LastDate.Date
                    && c.adjFood.PCon_ID == item.ContainerID
                    && c.adjFood.Quantity.HasValue
                    select c.adjFood).Sum(af => af.Quantity.Value);
        }
        #endregion
    }
}
