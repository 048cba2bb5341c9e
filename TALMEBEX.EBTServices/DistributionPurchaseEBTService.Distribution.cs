using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices
{
    /// <summary>
    /// This class is designed to handle the WFL food quantities.
    /// </summary>
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
    {
      
        #region methods

        /// <summary>
        /// Distributes the quantity of an item over the participant's bundles and returns the amount that is left to be distributed.
        /// </summary>
        private decimal DistributeItemToParticipant(IssuanceItem item, cParticipant part, DistributionPhases phase, decimal amountToRemove = 0.0m)
        {
            var distributionDates = item.PeriodDates;
            var bundlesForParticipant = OrderFoodBundlesByPreference(distributionDates, item, part);
            string message = "";
            switch (phase)
            {
                case DistributionPhases.Phase1:
                    {
                        // Phase 1 keeps only bundles whose item equals this item, so only the same
                        // food can absorb the quantity.
                        bundlesForParticipant = new ClientList<FoodBundle>(bundlesForParticipant.FindAll(bundle => bundle.ItemForBundle.Equals(item)));
                        message = ": This item only";
                    }
                    break;
                case DistributionPhases.Phase2:
                    {
                        // Phase 2 drops the bundle for this item, so only other compatible foods
                        // are drawn from. Only the first matching bundle is removed.
                        var bundleForCurrentItem = bundlesForParticipant.Find(bundle => bundle.ItemForBundle.Equals(item));
                        if (bundleForCurrentItem != null)
                        {
                            bundlesForParticipant.Remove(bundleForCurrentItem);
                        }
                        message = ": Only compatible foods";

                    }
                    break;
                case DistributionPhases.Phase3:
                    {
                        //Makes no difference where it is, just that all bundles are there
                        message = ": This item and compatible foods";
                    }
                    break;
                case DistributionPhases.Phase4:
                    {
                        //Same as above except put the item to the front
                        var bundleForCurrentItem = bundlesForParticipant.Find(bundle => bundle.ItemForBundle.Equals(item));
                        if (bundleForCurrentItem != null)
                        {
                            bundlesForParticipant.Remove(bundleForCurrentItem);
                            bundlesForParticipant.Insert(0, bundleForCurrentItem);
                        }
                        message = ": This item and compatible foods, item takes precedence";
                    }
                    break;
            }

            // A positive amountToRemove overrides the item's own quantity. Zero or a negative
            // value falls back to the absolute item quantity, so a negative quantity still becomes
            // a positive amount to place.
            var amount = amountToRemove > 0.0m ? amountToRemove : Math.Abs(item.Quantity);

            var distributingMessage = "Distributing quantity " + amount.ToString() + " of item " + item.Description + " to " + part.FullNameFirstNameFirst + message;

            PrintItems(distributingMessage, false);

            foreach (var bundle in bundlesForParticipant)
            {
                #region General distribution code

                //The helper function determines what the quantity is per food category, which can be different per item. If the items are not compatible,
                //the bundle is skipped.
                var destinationFoodBundleDetail = bundle.FindCompatibleFood(item, false, true);
                var sourceFoodBundleDetail = bundle.DetailForWFL;
                var srcItem = bundle.ItemForBundle;

                // A bundle is skipped unless it has a compatible destination food, a WFL source
                // detail and a source item with positive quantity.
                if (destinationFoodBundleDetail != null && sourceFoodBundleDetail != null && srcItem != null && srcItem.Quantity > 0.0m)
                {
                    var srcQuantity = srcItem.Quantity;
                    var srcMultiplier = sourceFoodBundleDetail.Category.MultiplerForQuantity;
                    var srcUnits = srcQuantity * srcMultiplier;

                    var destMultiplier = destinationFoodBundleDetail.Category.MultiplerForQuantity;
                    // Both the request and the source are turned into units through their category
                    // multipliers, so foods with different quantity scales can be compared.
                    var reqUnits = amount * destMultiplier;
                    var destFraction = destinationFoodBundleDetail.IssuanceFraction * destMultiplier;

                    //Only whole issuance fractions are moved, erring on the smaller side
                    var unitsMoved = (srcUnits < reqUnits ? Math.Floor(srcUnits / destFraction) : Math.Floor(reqUnits / destFraction)) * destFraction;

                    // This second pass follows the same rounding but uses the food-quantity detail
                    // and the rule match. It only adds to TotalUnitsRemovedForRule and never
                    // changes quantities or the remaining amount.
                    var ruleFoodBundleDetail = bundle.FindCompatibleFood(item, false, false);
                    var quantityFoodBundleDetail = bundle.DetailForFoodQuantity;
                    if (ruleFoodBundleDetail != null && quantityFoodBundleDetail != null)
                    {
                        var qtyMultiplier = quantityFoodBundleDetail.Category.MultiplerForQuantity;
                        var qtyUnits = srcQuantity * qtyMultiplier;
                        var ruleMultiplier = ruleFoodBundleDetail.Category.MultiplerForQuantity;
                        var ruleReqUnits = amount * ruleMultiplier;
                        var ruleFraction = ruleFoodBundleDetail.IssuanceFraction * ruleMultiplier;
                        var ruleUnitsMoved = (qtyUnits < ruleReqUnits ? Math.Floor(qtyUnits / ruleFraction) : Math.Floor(ruleReqUnits / ruleFraction)) * ruleFraction;
                        bundle.TotalUnitsRemovedForRule += ruleUnitsMoved;
                    }

                    // The moved units come off both the source and the request. They are then
                    // turned back into quantities through each side's own multiplier. Example:
                    // reqUnits 4, 3 moved, destMultiplier 2 leaves amount 0.5.
                    srcUnits -= unitsMoved;
                    reqUnits -= unitsMoved;
                    amount = reqUnits / destMultiplier;
                    srcQuantity = srcUnits / srcMultiplier;

                    PrintItems("Distribution: " + sourceFoodBundleDetail.ToString() + " from Bundle " + bundle.ToString() + ", Quantity: " + srcItem.Quantity.ToString() + " ==> " + srcQuantity.ToString(), false);
                    // The source item's quantity is lowered in place, so later bundles and later
                    // calls see the reduced value.
                    srcItem.Quantity = srcQuantity;
                    bundle.TotalUnitsRemovedForWFL += unitsMoved;
                }

                #endregion

                // The loop stops early only when the request is used up exactly. Otherwise every
                // bundle in the list is tried.
                if (amount == 0.0m)
                {
                    break;
                }

                PrintItems("Food Remaining to be Distributed: " + amount.ToString(), false);
            }

            PrintItems("Remaining Food After Distribution: " + amount.ToString(), false);

            // The return value is in item quantity units. Anything above zero could not be placed
            // with this participant in this phase.
            return amount;
        }
        
        /// <summary>
        /// This helper method retrieves a list of PurchaseInfo instances that are part of the issuance for for last period date. 
        /// </summary>
        /// <returns></returns>
        private List<PurchaseInfo> GetItemsWithPurchases()
        {
            var ret = new List<PurchaseInfo>();
            var currentDate = CurrentPeriodIssuanceDate;
            
            // No bundle starts on the current period date, so an empty list comes back.
            if (CurrentBundlesForIssuance.Exists(bun => bun.Dates.FirstDate.Equals(currentDate)))
            {
                var cardItemsByDate = this.GetItemsFromLastIssuance(currentDate);

                // These are current-period cart items whose container is not already on the card,
                // with one item per ContainerID.
                var uniqueItemsInCurrentCart = CurrentBundlesForIssuance.Cast<FoodBundle>().Where(bundle => bundle.Dates.FirstDate.Equals(currentDate) && !cardItemsByDate.Exists(cardItem => cardItem.ContainerID == bundle.ItemForBundle.ContainerID)).GroupBy(bundle => bundle.ItemForBundle.ContainerID).Select(bundleItem => bundleItem.FirstOrDefault().ItemForBundle).ToList();

                var itemsToCheck = new List<IssuanceItem>(cardItemsByDate);
                itemsToCheck.AddRange(uniqueItemsInCurrentCart);
                // Already-purchased foods are added only when their container is not yet in the
                // list, so each container is checked once.
                var itemsAlreadyPurchased = PurchasedFood.Cast<IssuanceItem>().Where(purItem => !(itemsToCheck.Exists(item => item.ContainerID == purItem.ContainerID))).ToList();
                itemsToCheck.AddRange(itemsAlreadyPurchased);

                var abcItemsInCart = FindAllABCCBCItems(currentDate, true);
                // Except removes items already present by the item type's equality. It does not
                // compare by ContainerID.
                itemsToCheck.AddRange(abcItemsInCart.Except(itemsToCheck));

                foreach (var item in itemsToCheck)
                {
                    var purchaseInfo = FindPurchasedFood(item);
                    // Only items with at least one purchase are returned.
                    if (purchaseInfo.HasAnyPurchases)
                    {
                        ret.Add(purchaseInfo);
                    }    
                }

            }

            return ret;
        }

        /// <summary>
        /// Short helper to get a PurchaseInfo item Used to ge specific items e.g. to remove
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private PurchaseInfo GetPurchaseInfo(IssuanceItem item)
        {
            // Matching goes by item and dates through EqualsDates. The result is null when nothing
            // matches.
            return CurrentPurchaseInfoList.Find(pi => pi.ItemForPurchase.EqualsDates(item));
        }

        private List<cParticipant> FindParticipantsWithItem(IssuanceItem item, DistributionPhases phase)
        {
            var participants = new List<cParticipant>();

            // Each participant is looked at once, even if they hold several bundles in the item's
            // period.
            foreach (var part in CurrentBundlesForIssuance.Where(bundle => bundle.Dates.Equals(item.PeriodDates)).Select(bundle => bundle.Participant).Distinct().ToList())
            {
                var bundlesForParticipantForItem = CurrentBundlesForIssuance.FindAll(bundle => bundle.Participant.ID == part.ID && bundle.Dates.Equals(item.PeriodDates));

                bool shouldAdd = false;

                switch (phase)
                {
                    //Participants who have any foods in the bundle equal to the item (does not have to be the whole CS bundle)
                    case DistributionPhases.Phase1:
                        // The participant must hold this exact item with a positive current
                        // quantity. Compatible foods do not count here.
                        shouldAdd = bundlesForParticipantForItem.Where(bundle => bundle.ItemForBundle.Equals(item) && bundle.CurrentQuantity > 0.0m).FirstOrDefault() != null;
                        break;
                    //Participants who have the item in a bundle or were previously issued it
                    case DistributionPhases.Phase2:  
                        // Holding the item counts even at zero quantity, and so does having it on
                        // the matching earlier issuance.
                        shouldAdd = bundlesForParticipantForItem.Where(bundle => bundle.ItemForBundle.Equals(item)).FirstOrDefault() != null || HasPreviouslyIssuedFood(part, item);
                        if (shouldAdd)
                        {
                            // For formula, the participant must also hold a formula bundle with
                            // quantity left. This keeps formula away from members who have none to
                            // give.
                            if (IsItemFormula(item))
                            {
                                shouldAdd = bundlesForParticipantForItem.Where(bundle => bundle.DetailForFoodQuantity.Category.IsFormula && bundle.CurrentQuantity > 0.0m).FirstOrDefault() != null;
                            }
                        }
                        break;
                    //Participants who have a compatible food in any bundle for this period
                    case DistributionPhases.Phase3:  
                        // Any compatible food in the period qualifies here, whatever its quantity.
                        shouldAdd = bundlesForParticipantForItem.Where(bundle => bundle.HasCompatibleFood(item, false)).FirstOrDefault() != null;
                        
                        if (shouldAdd)
                        {
                            if (IsItemFormula(item))
                            {
                                shouldAdd = bundlesForParticipantForItem.Where(bundle => bundle.DetailForFoodQuantity.Category.IsFormula && bundle.CurrentQuantity > 0.0m).FirstOrDefault() != null;
                            }
                        }
                        break;
                    //All participants who issued the food during this period and have a compatible food
                    case DistributionPhases.Phase4:  
                        // The item must have been issued for exactly this period's first and last
                        // dates, and a compatible food must also be held.
                        shouldAdd = HasIssuedFoodAnyTime(part, item) && bundlesForParticipantForItem.Where(bundle => bundle.HasCompatibleFood(item, false)).FirstOrDefault() != null;
                        break;  
                }

                if (shouldAdd)
                {
                    participants.Add(part);
                }
            }

            return participants;
        }

        /// <summary>
        /// Helper fn used to determine whether a participant has previously issued food in any of the foods currently in the cart
        /// </summary>
        /// <param name="part"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool HasPreviouslyIssuedFood(cParticipant part, IssuanceItem item)
        {
            var ret = false;
            var date = item.PeriodDates.FirstDate;

            // Only the most recently created saved issuance is checked. It must start on the
            // item's first date and not be of type REMO, so older issuances for the same date are
            // ignored.
            var issuance = part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>().Where(issue => !(issue.isNew) && (issue.FirstUseDtAsSaved.HasValue && issue.FirstUseDtAsSaved.Value.Date == date.Date && issue.EBTIssueTypeCd != "REMO")).OrderByDescending(issue => issue.CreateDt).FirstOrDefault();
            
            if (issuance != null)
            {
                // The match is by container ID only.
                ret = issuance.cParticipantEBTIssueFoodList.Cast<cParticipantEBTIssueFood>().Where(food => food.PCon_ID == item.ContainerID).FirstOrDefault() != null;
            }

            return ret;
        }

        /// <summary>
        /// Helper fn used to answer the question 'Has this participant ever been issued the food or something compatible that is currently in the bundle'
        /// Basically searches every issuance for an x-ref that matches the given food.
        /// </summary>
        /// <param name="part"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool HasIssuedFoodAnyTime(cParticipant part, IssuanceItem item)
        {
            // Both the issuance and the food line must carry first and last use dates equal to the
            // item's period. A food line with either date missing never matches.
            var issuedFood = part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>().Where(issue => (issue.EBTIssueTypeCd.Trim() != "REMO"  && (issue.FirstUseDtAsSaved.HasValue && issue.LastUseDtAsSaved.HasValue) && issue.FirstUseDtAsSaved.Value.Date == item.PeriodDates.FirstDate.Date && issue.LastUseDtAsSaved.Value.Date == item.PeriodDates.LastDate.Date)).SelectMany(issue => issue.cParticipantEBTIssueFoodList.Cast<cParticipantEBTIssueFood>(), (issue, food) => new { issue, food }).Where(c => c.food.PCon_ID == item.ContainerID && (c.food.FirstUseDtAsSaved.HasValue && c.food.LastUseDtAsSaved.HasValue && c.food.FirstUseDtAsSaved.Value.Date == item.PeriodDates.FirstDate.Date && c.food.LastUseDtAsSaved.Value.Date == item.PeriodDates.LastDate.Date)).Select(c => c.food).FirstOrDefault();

            //Search every issuance detail to see if the food we are searching for was issued on any past issuance

            return issuedFood != null;
        }

        #endregion
    }
}
