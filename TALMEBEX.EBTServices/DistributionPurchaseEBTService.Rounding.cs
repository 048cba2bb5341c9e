/*
 * Rounds the bundle quantities of the current issuance period, participant by participant, and
 * distributes purchased items across participant bundles. GetUniqueItemsFromBundles runs
 * PerformIssuanceRounding first, so it changes CurrentQuantity on the shared
 * CurrentBundlesForIssuance in place before totalling them into per-period item lists. Rounding
 * tries rounded-up quantities and checks them with the rule and WFL tests, giving back bundles one
 * at a time in preference order until the limits hold. DistributeAllPurchasedItems goes through
 * CurrentPurchaseInfoList and calls PerformDistribution, which repeats passes until nothing is
 * left or a pass makes no progress. GetWICFormulaLevelNEQs builds conversion ratios between
 * formula forms from the formula level tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Windows.Forms;

using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;

namespace TALMEBEX.EBTServices
{
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
    {
        #region Private Methods

        /// <summary>
        /// Get a unique list of items that represents all items on all food bundles on the current issuance
        /// </summary>
        /// <returns></returns>
        private Dictionary<IssuanceDates, ClientList<IssuanceItem>> GetUniqueItemsFromBundles()
        {
            // Holds one working list per issuance period, keyed by IssuanceDates, so finding the
            // key depends on how IssuanceDates compares equal.
            Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemListDict = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();

            // Rounding has to happen first because the totals below are built from the
            // CurrentQuantity values that it rewrites.
            PerformIssuanceRounding();

            //Using the newly calculated values, build the totals.  Use the rounded values to build the records.
             foreach (FoodBundle bundle in CurrentBundlesForIssuance)
             {
                 // Takes the period's existing list, or creates and registers one; the dictionary
                 // holds the same list object, so later Adds to innerList show up in it.
                 ClientList<IssuanceItem> innerList = null;
                 if (itemListDict.ContainsKey(bundle.Dates))
                     innerList = itemListDict[bundle.Dates];
                 else
                 {
                     innerList = new ClientList<IssuanceItem>();
                     itemListDict.Add(new IssuanceDates(bundle.Dates), innerList);
                 }
                 
                    // Two bundles holding an equal item for the same period are merged into a
                    // single IssuanceItem instead of giving two rows.
                    IssuanceItem item = innerList.Find(delegate(IssuanceItem ii)
                        {
                            return ii.Equals(bundle.ItemForBundle);
                        }
                    );

                    if (item == null) //new item
                    {
                        // The first time an item is seen it is copied from the bundle's item, and
                        // its Quantity is replaced by that bundle's rounded quantity.
                        IssuanceItem newItem = new IssuanceItem(bundle.ItemForBundle);
                        newItem.Quantity = bundle.CurrentQuantity;
                        innerList.Add(newItem);
                    }
                    else //item exists
                    {
                        // Later bundles add to it: for example, bundles of 2 and 3 of the same
                        // item in one period give Quantity 5.
                        item.Quantity = item.Quantity + bundle.CurrentQuantity;
                    }
                }

            // Builds a second dictionary so that each period's items come back sorted by
            // CatSubCatCode, whatever order the bundles were in.
            Dictionary<IssuanceDates, ClientList<IssuanceItem>> returnDict = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();

            foreach (IssuanceDates date in itemListDict.Keys)
            {
                ClientList<IssuanceItem> items = new ClientList<IssuanceItem>(itemListDict[date].OrderBy(ii => ii.CatSubCatCode));
                returnDict.Add(date, items);
            }

            return returnDict;
        }

        /// <summary>
        /// Test individual rounded quantities to see if they meet all the rule restraints
        /// </summary>
        private void PerformIssuanceRounding()
        {

            // Only bundles whose Dates equal the current period take part in rounding; bundles for
            // other periods keep their quantities.
            IssuanceDates currentPeriod = new IssuanceDates(CurrentPeriodIssuanceDate, "");

            //Get all of the participants on the issunace.
            //Use the newly calculated values, rounded up and down, to test for violations.
            List<cParticipant> parts = CurrentBundlesForIssuance.FindAll(bun => bun.Dates.Equals(currentPeriod)).ConvertAll<cParticipant>(bun => bun.Participant).Distinct().ToList();
            // Sorts the distinct participants with ParticipantComparerByType, which sets the order
            // in which participants are rounded.
            parts.Sort(new  ParticipantComparerByType());
            foreach (var part in parts)
            {
                // Bundle order matters: when a limit is broken, bundles are reset starting from
                // the front of this list.
                List<FoodBundle> bundlesForPart = OrderFoodBundlesByPreference(currentPeriod, null, part);
                foreach (FoodBundle fb in bundlesForPart)
                {
                    // Starts optimistically: NewQuantity holds the rounded-up value and
                    // CurrentQuantity the plain rounded value, so the tests can spot which bundles
                    // would change.
                    fb.NewQuantity = fb.RoundedUpCurrentQuantity;
                    fb.CurrentQuantity = fb.RoundedCurrentQuantity;
                }

                bool validEntry = true;
                // Runs Count + 1 times: each failed test resets one more bundle, and the last pass
                // tests again after every bundle has been reset, without resetting anything
                // further.
                for(int i = 0; i <= bundlesForPart.Count; i++)
                {
                    // Standard food rules are tested first; the WFL limit is tested only when
                    // those pass.
                    validEntry = TestRuleViolationForParticipant(part, bundlesForPart);

                    //Test WFL for violation
                    if (validEntry)
                        validEntry = TestWFLViolationForParticipant(part, bundlesForPart);
                    
                    if (validEntry)
                        break;

                    // For example, with three bundles, if i = 0 fails, bundle 0 is reset; if i = 1
                    // then passes, bundles 1 and 2 keep their rounded-up NewQuantity.
                    if (i < bundlesForPart.Count)
                        bundlesForPart[i].ResetNewQuantity();
                }
                
                //Set the total on the bundle to the NewQuantity
                foreach (FoodBundle fb in bundlesForPart)
                {
                    // Whatever NewQuantity holds after the loop becomes the bundle's quantity, and
                    // NewQuantity is reset again afterwards.
                    fb.CurrentQuantity = fb.NewQuantity;
                    fb.ResetNewQuantity();
                }
            }
        }

        /// <summary>
        /// Test the current quantities of the bundles for the participant to see if any WFL violated
        /// </summary>
        /// <param name="part"></param>
        /// <param name="bundlesForPart"></param>
        /// <returns></returns>
        private bool TestWFLViolationForParticipant(cParticipant part, List<FoodBundle> bundlesForPart)
        {
            bool valid = true;

            // Only bundles flagged UsesWFL count toward this limit; with none, or with no quantity
            // change, the result is valid.
            List<FoodBundle> wflBundles = bundlesForPart.FindAll(bun => bun.UsesWFL).ToList();

            if (wflBundles.Count > 0)
            {
                if (wflBundles.Exists(form => form.NewQuantity != form.CurrentQuantity))
                {
                    decimal totalUnits = decimal.Zero;
                    // The maximum comes from the rule on the first WFL bundle and is used for all
                    // WFL bundles of the participant.
                    decimal realWFLMax = wflBundles[0].DetailForWFL.RuleToUse.MaxUnits;

                    foreach (FoodBundle fb in wflBundles)
                    {
                        // Units are the proposed quantity times the category multiplier, plus
                        // units already removed. For example, 3 × 0.5 + 1 = 2.5, which is invalid
                        // against a maximum of 2.
                        decimal thisUnits = fb.NewQuantity*fb.DetailForWFL.Category.MultiplerForQuantity + fb.TotalUnitsRemovedForWFL;
                        totalUnits = totalUnits + thisUnits;
                    }

                    // Rounding to six places removes tiny decimal remainders from fractional
                    // multipliers before the strict greater-than compare.
                    totalUnits = System.Math.Round(totalUnits, 6);

                    if (totalUnits > realWFLMax)
                        valid = false;
                }
            }
            return valid;
        }

        /// <summary>
        /// Test the current new quantities of the bundles for the participant to see if any rules have been violated
        /// </summary>
        /// <param name="part"></param>
        /// <param name="bundlesForPart"></param>
        /// <returns></returns>
        private bool TestRuleViolationForParticipant(cParticipant part, List<FoodBundle> bundlesForPart)
        {

            bool valid = true;

            //Test standard rules from bundles
            if (bundlesForPart.Count > 0)
            {
                // When no bundle's NewQuantity differs from CurrentQuantity, nothing is tested and
                // the result stays valid.
                if (bundlesForPart.Exists(item => item.NewQuantity != item.CurrentQuantity))
                {
                    // Gathers every rule across all bundles and keeps one detail per FoodRuleID,
                    // so a rule shared by several bundles is checked only once.
                    foreach (FoodRuleDetail rule in (from bundle in bundlesForPart.Cast<FoodBundle>()
                                                     from rule in bundle.DetailForFoodQuantity.RulesForDetail.Cast<FoodRuleDetail>()
                                                     select new { bundle = bundle, rule = rule })
                                                        .GroupBy(c => c.rule.FoodRule.FoodRuleID, c => c.rule)
                                                        .Select(ruleGroup => ruleGroup.FirstOrDefault())
                                                        .ToList())
                    {
                        // Picks the bundles whose category is one of the rule's categories, using
                        // a new FoodRuleCategory as the equality comparer.
                        List<FoodBundle> bundlesForRule = bundlesForPart.Cast<FoodBundle>().Where(bundle => rule.FoodCategoriesByContainer.Values.Contains(bundle.DetailForFoodQuantity.Category, new FoodRuleCategory())).ToList();

                        decimal totalUnits = decimal.Zero;
                        decimal realRuleMax = rule.MaxUnits;

                        foreach (FoodBundle fb in bundlesForRule)
                        {
                            // Same unit formula as the WFL test, but it adds
                            // TotalUnitsRemovedForRule, and the limit is this rule's MaxUnits.
                            decimal thisUnits = fb.NewQuantity * fb.DetailForFoodQuantity.Category.MultiplerForQuantity + fb.TotalUnitsRemovedForRule;
                            totalUnits = totalUnits + thisUnits;
                        }

                        totalUnits = System.Math.Round(totalUnits, 6);

                        if (totalUnits > realRuleMax)
                        {
                            valid = false;
                            // The first broken rule settles the result, so the remaining rules are
                            // skipped.
                            break;
                        }
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Get the allowed NEQ limits the formula category.
        /// </summary>
        /// <param name="part"></param>
        /// <param name="bundlesForPart"></param>
        /// <returns></returns>
        private Dictionary<string, decimal> GetWICFormulaLevelNEQs(cParticipant part, List<FoodBundle> bundlesForPart, out decimal maxFormLevel)
        {
            // Returns an empty dictionary, with maxFormLevel at zero, unless every condition below
            // holds.
            Dictionary<string, decimal> formNEQs = new Dictionary<string, decimal>();

            maxFormLevel = decimal.Zero;

            if (part.CurrentParticipantRx != null)
            {
                //Check for Partial BF within Range Rx.
                if (part.CurrentParticipantRx.BFLevelDescription.Trim() == "Partial BF Within Range")
                {
                    IssuanceDates period = new IssuanceDates(CurrentPeriodIssuanceDate, "");
                    DateTime baseDate;
                    string interval;
                    // The age has to resolve, and the returned interval has to be "I", for the
                    // lookup to go ahead.
                    byte? age = GetProfileAgeFromDate(part, period.FirstDate, period.LastDate, out baseDate, out interval);
                    if (age != null && interval == "I")
                    {
                        // Takes the first trimmed, upper-cased formula type code from a formula
                        // category that has a coefficient of exactly 1.0 on a rule of a formula
                        // bundle.
                        string formCode = (from bundle in bundlesForPart.Cast<FoodBundle>()
                                            where bundle.DetailForFoodQuantity.Category.IsFormula
                                            from rule in bundle.DetailForFoodQuantity.RulesForDetail.Cast<FoodRuleDetail>()
                                            from cat in rule.FoodCategoriesByContainer.Values.Cast<FoodRuleCategory>()
                                            where cat.IsFormula
                                            where cat.NutritionalEquivalentCoefficient == 1.0m
                                            select cat.FormulaTypeCd.Trim().ToUpper())
                                            .FirstOrDefault();

                        if (!string.IsNullOrEmpty(formCode))
                        {
                            // The level found for the participant's age and this code is the base
                            // form, and its maximum ounces become maxFormLevel.
                            cWICFormulaLevelReadOnly fLevel = FoodRuleService.GetWICFormulaLevel(age.Value, formCode, 1);

                            if (fLevel != null)
                            {
                                maxFormLevel = fLevel.MaxOunceNr;
                                // The base form has an NEQ of 1.0 by definition.
                                formNEQs.Add(fLevel.WICFormulaFormsCd.Trim().ToUpper(), 1.0m);
                                
                                decimal calcNEQ = fLevel.MaxOunceNr;

                                foreach (TALMEBEX.CodeController.Interface.BusinessEntities.cCode formulaForm in GetCodeList(CodeController.Interface.CodeNames.CodeType.WICFormulaForms))
                                {
                                    cWICFormulaLevelReadOnly otherForms = FoodRuleService.GetWICFormulaLevel(age.Value, formulaForm.AssignedCd, 1);
                                    if (otherForms != null && !formNEQs.ContainsKey(otherForms.WICFormulaFormsCd.Trim().ToUpper()))
                                    {
                                        // Each other form's NEQ is the base maximum divided by
                                        // that form's maximum; for example, 100 ÷ 50 = 2.0.
                                        // ContainsKey keeps the base form and any repeats from
                                        // being added twice.
                                        formNEQs.Add(otherForms.WICFormulaFormsCd.Trim().ToUpper(), calcNEQ/otherForms.MaxOunceNr);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return formNEQs;
        }


        #endregion
    

        #region Phase 4

        /// <summary>
        /// Distribute all purchased items to participant item bundles.
        /// </summary>
        private void DistributeAllPurchasedItems()
        {
            PrintItems("Starting Main Distribution", true);
            // Only purchases that still have an undistributed quantity go into the Phase 4
            // distribution.
            foreach (PurchaseInfo pi in CurrentPurchaseInfoList)
            {
                if (pi.UndistributedQuantityForParticipants > decimal.Zero)
                    PerformDistribution(pi, DistributionPhases.Phase4);
            }

            //Save all items.
            foreach (PurchaseInfo pi in CurrentPurchaseInfoList)
            {
                UpdatePurchasedFood(pi.ItemForPurchase, pi.TotalGrossPurchases);
            }
            PrintItems("Ending Main Distribution", true);
        }

        /// <summary>
        /// Divide the purchases for an item among participants with compatible or exact food items
        /// </summary>
        /// <param name="purInfo"></param>
        private void PerformDistribution(PurchaseInfo purInfo, DistributionPhases phase)
        {
            //Get item for purchase
            IssuanceItem item = purInfo.ItemForPurchase;

            // The two switches only write labelled start and end messages; the distribution itself
            // does not depend on the phase here.
            switch (phase)
            {
                case DistributionPhases.Phase1:
                    PrintItems("Phase 1 (Item Only, Item in Current Issuance) for item " + item.ToString() + " Started.  Beginning quantity is " + item.Quantity.ToString(), false);
                    break;
                case DistributionPhases.Phase2:
                    PrintItems("Phase 2 (Compatible Only, Item in Current or Previous Issuance) for item " + item.ToString() + " Started.  Beginning quantity is " + item.Quantity.ToString(), false);
                    break;
                case DistributionPhases.Phase3:
                    PrintItems("Phase 3 (Item or Compatible, Item or Compatible Item in Current Issuance) for item " + item.ToString() + " Started.  Beginning quantity is " + item.Quantity.ToString(), false);
                    break;
                case DistributionPhases.Phase4:
                    PrintItems("Phase 4 (Item or Compatible, Item takes Precedence, Item in Any Issuance, Item or Compatible Item in Current Issuance) for item " + item.ToString() + " Started.  Beginning quantity is " + item.Quantity.ToString(), false);
                    break;
            }

            //Divide the purchases for an item among participants with compatible food items
            decimal itemDiff = purInfo.UndistributedQuantityForParticipants;
            // prevItemDiff and passNr track progress from pass to pass; passNr is used only in the
            // log text.
            decimal prevItemDiff = decimal.Zero;
            decimal passNr = decimal.One;
            do
            {
                // The loop stops when nothing is left, or when a pass leaves the same amount as
                // the one before. For example, 10, then 4, then 4 stops after the third pass.
                prevItemDiff = itemDiff;

                //Look for compatible categories on purchased rules
                List<cParticipant> participants = FindParticipantsWithItem(item, phase);

                // With no eligible participants, nothing more can be handed out, so the loop ends
                // at once without changing the undistributed quantity.
                if (participants.Count == 0)
                {
                    PrintItems("Pass " + passNr + ": No participants for this pass.  Distribution is done.", false);
                    break;
                }

                //================================================================================
                //Get all quantities for involved participants sorted by quantity issued descending
                //================================================================================
                decimal aggregateQuantity = decimal.Zero;
                List<ParticipantQuantity> msParticipantList = GetQuantitiesForParticipants(purInfo, participants, out aggregateQuantity);

                // If no quantities come back, itemDiff keeps its value, so it equals prevItemDiff
                // and the loop ends after this pass.
                if (msParticipantList.Count > 0)
                {
                    itemDiff = decimal.Zero;
                    foreach (ParticipantQuantity partQuantity in msParticipantList)
                    {
                        // The leftover is the sum of the amounts returned by each participant's
                        // distribution call.
                        decimal diff = DistributeItemToParticipant(item, partQuantity.Participant, phase, partQuantity.Quantity);
                        itemDiff += diff;

                        PrintItems("Pass " + passNr + ": Leftover amount of " + item.CatSubCatDescription + " for " + partQuantity.Participant.FullNameFirstNameFirst + " is " + diff, false);
                    }
                }

                //Reset Undistrubuted
                purInfo.UndistributedQuantityForParticipants = itemDiff;

                PrintItems("Pass " + passNr + ": Aggregate after removing " + item.ToString(), true);

            passNr++;
            } while (itemDiff > decimal.Zero && itemDiff != prevItemDiff);

            switch (phase)
            {
                case DistributionPhases.Phase1:
                    PrintItems("Phase 1 (Item Only, Item in Current Issuance) for item " + item.ToString() + " Completed.  Ending quantity is " + item.Quantity.ToString(), false);
                    break;
                case DistributionPhases.Phase2:
                    PrintItems("Phase 2 (Compatible Only, Item in Current or Previous Issuance) for item " + item.ToString() + " Completed.  Ending quantity is " + item.Quantity.ToString(), false);
                    break;
                case DistributionPhases.Phase3:
                    PrintItems("Phase 3 (Item or Compatible, Item or Compatible Item in Current Issuance) for item " + item.ToString() + " Completed.  Ending quantity is " + item.Quantity.ToString(), false);
                    break;
                case DistributionPhases.Phase4:
                    PrintItems("Phase 4 (Item or Compatible, Item takes Precedence, Item in Any Issuance, Item or Compatible Item in Current Issuance) for item " + item.ToString() + " Completed.  Ending quantity is " + item.Quantity.ToString(), false);
                    break;
            }

        }
        #endregion
    }
}
