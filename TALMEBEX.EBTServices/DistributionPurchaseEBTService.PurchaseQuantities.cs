/*
 * Works out purchased quantities for issuance items on an EBT card and how an undistributed amount
 * is shared among participants. FindPurchasedFood packs an item's new purchase, previous purchase,
 * returned amounts and card correction into one PurchaseInfo. FindPurchaseQuantityNew gets the new
 * part from PeriodHasIssuance, the last EBT issuance, ABC quantities and ItemsOnCard.
 * GetQuantitiesForParticipants splits a PurchaseInfo's undistributed quantity among participants
 * in fixed steps. OrderFoodBundlesByPreference ranks the current bundles for a period, and
 * IsItemFormula reads the formula flag of an item's food category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices
{
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
    {
        /// <summary>
        /// Returns true if the item is designated as being a formula based on food category definition.
        /// </summary>
        /// <param name="item">Issuance item to check for formula definition</param>
        /// <returns>True if item is defined as formula, otherwise false</returns>
        private bool IsItemFormula(IssuanceItem item)
        {
            // Joins the item's container to its food category. If no container or category
            // matches, FirstOrDefault yields null and the pattern test returns false, as it does
            // for a category whose FormulaIn is false.
            return (from cont in AllProductContainers.Cast<cProdContainerReadOnly>()
                        where cont.ID == item.ContainerID
                        from foodCat in AllFoodCategories.Cast<cFoodCategoryReadOnly>()
                        where foodCat.ID == cont.FoodCategoryID
                        select foodCat).FirstOrDefault() is {FormulaIn: true};
        }

        /// <summary>
        /// Starts every participant at zero, sorted by ParticipantComparerByType, then hands out
        /// the issuance fraction of the first compatible bundle detail to one participant at a
        /// time, round robin, until one more step would pass the total. Example: total 5, fraction
        /// 2 and three participants gives 2, 2 and nothing to the third, who is then dropped, and
        /// totalQuantity comes back as 4. The out value is the amount actually handed out, except
        /// for an empty list, where it stays the absolute undistributed quantity.
        /// </summary>
        private List<ParticipantQuantity> GetQuantitiesForParticipants(PurchaseInfo purInfo, List<cParticipant> partList, out decimal totalQuantity)
        {            
            var itemForQuantity = purInfo.ItemForPurchase;
            var quantityList = new List<ParticipantQuantity>();
            // The absolute value is used, so a negative undistributed quantity is spread as if it
            // were positive.
            totalQuantity = Math.Abs(purInfo.UndistributedQuantityForParticipants);

            if (partList.Count <= decimal.Zero) return quantityList;
            
            foreach (var par in partList)
            {
                quantityList.Add(new ParticipantQuantity(par, decimal.Zero));
            }
            var currentQuantity = 0m;
            quantityList.Sort(new ParticipantComparerByType());            
            // Only the first bundle with compatible food sets the step size. If none matches,
            // nothing is handed out, every entry is removed below and the total becomes zero.
            var compatibleDetail = (from bun in CurrentBundlesForIssuance.Cast<FoodBundle>()                                           
                                       where bun.HasCompatibleFood(itemForQuantity, false)
                                       select bun.FindCompatibleFood(itemForQuantity, false, false)).FirstOrDefault();
            if (compatibleDetail != null)
            {
                var increment = compatibleDetail.IssuanceFraction;                
                while (currentQuantity + increment <= totalQuantity)
                {
                    foreach (var partQuantity in quantityList)
                    {
                        // The loop can stop in the middle of a round, so participants earlier in
                        // sort order can end one step ahead of later ones.
                        if (currentQuantity + increment > totalQuantity) break;
                        partQuantity.Quantity += increment;
                        currentQuantity += increment;
                    }
                }
            }
            //clear out anyone that didn't get a quantity
            quantityList.ToList().ForEach(pq =>
                                          {
                                              // The ForEach runs over a ToList copy, so removing
                                              // entries from quantityList here does not disturb
                                              // the enumeration.
                                              if (pq.Quantity == decimal.Zero) quantityList.Remove(pq);
                                          });
           
            totalQuantity = currentQuantity;

            return quantityList;
        }

        /// <summary>
        /// Keeps the current bundles whose dates equal the period. It then keeps only bundles with
        /// food compatible with matchItem, and only those of the given participant; a null argument
        /// skips that filter. The highest BundlePreferenceForFoodQuantity comes first, with ties
        /// broken by descending category and then descending subcategory of DetailForFoodQuantity.
        /// </summary>
        private ClientList<FoodBundle> OrderFoodBundlesByPreference(IssuanceDates periodDates, IssuanceItem matchItem = null, cParticipant part = null)
        {
            var availableBundles = CurrentBundlesForIssuance.FindAll(bun => bun.Dates.Equals(periodDates));
            //filter by bundle containing the issuance item category
            if (matchItem != null)
            {
                availableBundles = availableBundles.FindAll(bun => bun.HasCompatibleFood(matchItem, false));
            }
            if (part != null)
            {
                availableBundles = availableBundles.FindAll(bun => bun.Participant.ID == part.ID);
            }
            availableBundles = availableBundles.OrderByDescending(bun => bun.BundlePreferenceForFoodQuantity)
                .ThenByDescending(bun => bun.DetailForFoodQuantity.Category.Category)
                .ThenByDescending(bun => bun.DetailForFoodQuantity.Category.SubCategory)
                .ToList();
            return new ClientList<FoodBundle>(availableBundles);
        }

        /// <summary>
        /// Gathers the separate quantities for one item and passes them positionally, so their
        /// order must match the PurchaseInfo constructor's parameters.
        /// </summary>
        private PurchaseInfo FindPurchasedFood(IssuanceItem item)
        {
            var newPurchase = FindPurchaseQuantityNew(item);
            var prevPurchase = FindPurchaseQuantityPrevious(item);

#region Find return information

            var returnedFormulaQuant = FindReturnedFormulaQuantity(item, false);
            var returnedFoodQuant = GetReturnedFoodQuantity(item);
            // When GetReturnedFoodQuantity gives zero, the returned food amount comes from
            // FindReturnedFormulaQuantity with the flag set to true. In that case both returned
            // values come from the same method with different flags.
            if (returnedFoodQuant == decimal.Zero)
            {
                returnedFoodQuant = FindReturnedFormulaQuantity(item, true);
            }
            #endregion

            var correctionProPorated = base.FindCardCorrectionQuantity(item, true);
            return new PurchaseInfo(item, newPurchase, prevPurchase, returnedFormulaQuant, correctionProPorated, returnedFoodQuant);
        }

        /// <summary>
        /// Returns zero when the period has no issuance. Otherwise it starts from this container's
        /// quantity on the last issuance for the period, adds the ABC quantity found since a query
        /// date, and subtracts what ItemsOnCard already holds for the item, floored at zero.
        /// Example: last issued 4 plus ABC 2, with 5 on the card, gives 1; with 8 on the card it
        /// gives 0.
        /// </summary>
        private decimal FindPurchaseQuantityNew(IssuanceItem item)
        {
            var periodDates = item.PeriodDates;
            var periodFirstDate = periodDates.FirstDate;
            var quantityNew = decimal.Zero;
            if (PeriodHasIssuance(periodDates))
            {
                // DateTime.MinValue stays the query date when neither a transaction nor a last
                // issuance supplies one.
                var abcLastQueryDate = DateTime.MinValue;
                var lastIssue = FindLastEBTIssuance(periodFirstDate, false, false);                
                if (IsInTransferWaitPeriod(periodDates))
                {
                    // The first dated "REPL" transaction on the active card, in list order,
                    // becomes the query start.
                    var abcResetCard = (from tr in CurrentActiveCard.cEBTCardTransactionList.Cast<cEBTCardTransaction>()
                                            where tr.EBTTransactionTypeCd.Trim() == "REPL" && tr.TransactionDt.HasValue
                                            select tr).FirstOrDefault();
                    if (abcResetCard != null)
                    {
                        abcLastQueryDate = abcResetCard.TransactionDt.Value.DateTime;
                    }
                    if (lastIssue != null)
                    {
                        //this means that the issue was on another card (likely the card holder has reported the card missing and there 
                        //is another hot card in the firm - we used to ignore whet there was a previous issuance for the period
                        //we need to not apply it here if it was on another card so remove it.
                        var sameCardForIssue = (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()                                                
                                                from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                                                where issue.ID == lastIssue.ID
                                                select card).FirstOrDefault();
                        // An issuance held by a card other than the active one is dropped, so its
                        // quantity and issue date are not used. If no card holds it, it is kept.
                        if (sameCardForIssue != null && sameCardForIssue.CardNr != CurrentActiveCard.CardNr)
                            lastIssue = null;
                    }
                }
                if (lastIssue != null)
                {
                    // The last issue date replaces any date taken from the REPL transaction above.
                    abcLastQueryDate = lastIssue.IssueDt.DateTime;
                    var lastFood = (from food in lastIssue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                                        where food.FirstUseDtAsSaved.Date == periodFirstDate.Date && food.PCon_ID == item.ContainerID
                                        select food).FirstOrDefault();
                    if (lastFood != null)
                    {
                        quantityNew = lastFood.Quantity;
                    }
                }

                quantityNew += FindABCQuantityForIssuance(abcLastQueryDate, item);
                if (ItemsOnCard.ContainsKey(periodDates))
                {
                    // The item is matched with its Equals, and the subtraction leaves only the
                    // part not already on the card.
                    var currentItem = ItemsOnCard[periodDates].Find(ci => ci.Equals(item));
                    if (currentItem != null)
                    {
                        quantityNew -= currentItem.Quantity;
                        if (quantityNew < decimal.Zero) quantityNew = decimal.Zero;
                    }
                }
            }
            return quantityNew;
        }


        /// <summary>
        /// Returns true at once when ItemsOnCard has an entry for the period. Otherwise it examines
        /// only the issuances that share the latest issue date on hot or active cards. A period
        /// covered only by an older issuance therefore returns false.
        /// </summary>
        private bool PeriodHasIssuance(IssuanceDates periodDates)
        {
            var result = false;
            if (ItemsOnCard.ContainsKey(periodDates))
            {
                result = true;
            }
            else
            {
                // Issuances are grouped by IssueDt and the group with the newest date is kept, so
                // issuances made at the same moment are checked together.
                var lastIssue = (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                                    where card.IsAHotCard || card.IsAnActiveCard
                                    from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                                    select new {card, issue}
                                 into activeIssues
                                 group activeIssues.issue by activeIssues.issue.IssueDt
                                 into issueGroup
                                 orderby issueGroup.Key descending
                                 select issueGroup).FirstOrDefault();
                if (lastIssue != null)
                {
                    // The period counts as issued only when both the first and last use dates of
                    // some issued food fall on the period's days.
                    result = lastIssue.Where(issue =>
                                             issue.cEBTIssuedFoodList.Exists(
                                                 food =>
                                                 (food.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date) &&
                                                 (food.LastUseDtAsSaved.Date == periodDates.LastDate.Date))).Count() > 0;
                }
            }
            return result;
        }

    }
}
