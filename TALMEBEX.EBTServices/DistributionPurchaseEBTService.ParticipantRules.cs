using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices
{
    /// <summary>
    /// The business entity that handles distribution and purchase issuance.  Parts of this code are 
    /// partial to plug existing but deprecated code into the new framework.
    /// </summary>
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, Interface.Services.IDistributionPurchaseEBTService
    {
        #region Rule Handling

        /// <summary>
        /// Checks the participant rules we generate under special circumstances against the items to be issued.  This
        /// algorithm is designed to find the lowest unit sum that can be used, and deduct only that amount of the 
        /// assigned budget.
        /// </summary>
        /// <param name="part">The participant that we're checking for.</param>
        /// <param name="allRules">The rules to be checked.</param>
        /// <param name="itemsToCheck">The items for which we're checking to determine which rules apply.</param>
        /// <param name="allItems">All of the items on the issuance</param>
        /// <param name="unitsForItems">A map of issuance items to their unit quantity.</param>
        /// <param name="rulesUsed">The list into which to write the rules used.</param>
        /// <param name="maxUnits">The maximum number of units that can be issued</param>
        private void CheckParticipantRules(cParticipant part, List<FoodRuleDetail> allRules, List<IssuanceItem> itemsToCheck,
            List<IssuanceItem> allItems, Dictionary<IssuanceItem, double> unitsForItems, List<FoodRuleDetail> rulesUsed, ref decimal maxUnits, bool finalIssuance = true)
        {
            // Gathers the rules attached to this participant's bundles that cover at least one
            // checked item's container, keeping one detail per food rule.
            var linqRules = (from bundle in CurrentBundlesForIssuance.Cast<FoodBundle>()
                             where bundle.Participant.ID == part.ID
                             from FoodRuleDetail rule in allRules.Cast<FoodRuleDetail>()
                             let bun = bundle
                             let r = rule
                             from cID in r.FoodCategoriesByContainer.Keys.Cast<Guid>()
                             let containerID = cID
                             from IssuanceItem item in itemsToCheck.Cast<IssuanceItem>()
                             let cont = containerID
                             where bun.DetailForFoodQuantity.RulesForDetail.Contains(r)
                                 && item.ContainerID == cont
                             group r by r.FoodRule.FoodRuleID into rules
                             select rules.FirstOrDefault()).ToList();

            FoodRuleDetail lowestRule = null;

            foreach (FoodRuleDetail rule in linqRules)
            {
                var issuanceItemsForRule = (from IssuanceItem item in allItems.Cast<IssuanceItem>()
                                            from FoodRuleCategory cat in rule.FoodCategoriesByContainer.Values.Cast<FoodRuleCategory>()
                                            let c = cat
                                            let i = item
                                            where c.Container.ID == i.ContainerID
                                            select item).ToList();

                // A rule is preferred when the issuance items it covers are exactly the items
                // being checked, with the same count and none of the checked items left out.
                if (issuanceItemsForRule.Count == itemsToCheck.Count
                    && itemsToCheck.Except(issuanceItemsForRule).Count() == 0)
                {
                    if (lowestRule == null ||
                        rule.MaxUnits < lowestRule.MaxUnits)
                    {
                        lowestRule = rule;
                    }
                }
            }

            // When no rule covers exactly the checked items, fall back to the rule with the lowest
            // limit among all rules that touch any checked item.
            lowestRule = lowestRule != null
                ? lowestRule
                : linqRules
                    .OrderBy(rule => rule.MaxUnits)
                    .FirstOrDefault();

            if (lowestRule != null)
            {
                // The chosen rule's limit adds to the running total across calls, which is why
                // maxUnits is passed by reference.
                maxUnits = maxUnits + lowestRule.MaxUnits;

                // The same rule may be chosen for several participants; it is listed once.
                if (!rulesUsed.Contains(lowestRule))
                {
                    rulesUsed.Add(lowestRule);
                }

                var issuanceItemsForRule = (from IssuanceItem item in allItems.Cast<IssuanceItem>()
                                            from FoodRuleCategory cat in lowestRule.FoodCategoriesByContainer.Values.Cast<FoodRuleCategory>()
                                            let c = cat
                                            let i = item
                                            where c.Container.ID == i.ContainerID
                                            select item).ToList();

                foreach (IssuanceItem item in issuanceItemsForRule)
                {
                    FoodBundle bd = CurrentBundlesForIssuance.Find(
                        bun => bun.MatchesIssuanceItem(item) && bun.Participant.ID == part.ID);

                    if (bd != null)
                    {
                        double totalUnitsForAllBuns = (double)bd.OriginalQuantity;

                        if (finalIssuance)
                        {
                            totalUnitsForAllBuns = (double)CurrentBundlesForIssuance.Cast<FoodBundle>()
                                .Where(anyBundle => anyBundle.MatchesIssuanceItem(item))
                                .Select(anyBundle => anyBundle.OriginalQuantity)
                                .Sum();
                        }

                        // Skips bundles whose original quantities sum to zero, which would
                        // otherwise divide by zero.
                        if (totalUnitsForAllBuns > 0)
                        {
                            // Share of the item's issued units owed by this member's bundle.
                            // Example: this bundle holds 2 of 6 original units across all members,
                            // so percent is 0.333; on a non-final issuance the denominator is this
                            // bundle alone, so percent is 1.
                            double percent = (double)(bd.OriginalQuantity) / totalUnitsForAllBuns;
                            FoodRuleCategory cat = lowestRule.FoodCategoriesByContainer[item.ContainerID];
                            // Start from the bundle's original units and add its share of the
                            // change on the item. Example: original 2, quantity moves from 6 to 9,
                            // percent 0.333, giving 2 + 3 * 0.333 = 3.
                            double quantityBalance = (double)bd.OriginalQuantity
                                                      + (double)(item.NewQuantity - item.Quantity) * percent;

                            // Card corrections count only on a final issuance; the difference of
                            // the two correction lookups is the net correction, spread by the same
                            // share.
                            double cardQty = (double)(finalIssuance ? FindCardCorrectionQuantity(item, true) - FindCardCorrectionQuantity(item, false) : 0);
                            double correctionQuantity = cardQty * percent;

                            // The category multiplier converts issued quantity into rule units, so
                            // unit totals from different containers can be compared against one
                            // limit.
                            double totalQuantityBalance = (quantityBalance + correctionQuantity) * (double)cat.MultiplierForValidation;

                            // An item can match more than one category of the rule, or be reached
                            // from another participant's call, so units add to any existing entry
                            // instead of replacing it.
                            if (unitsForItems.ContainsKey(item))
                            {
                                unitsForItems[item] += totalQuantityBalance;
                            }
                            else
                            {
                                unitsForItems.Add(item, totalQuantityBalance);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
