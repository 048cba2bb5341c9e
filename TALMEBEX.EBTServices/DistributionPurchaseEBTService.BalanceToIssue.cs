/*
 * Gathers and reconciles issuance data for one benefit family. It covers several tasks: reading
 * the items saved on the last EBT issuance for a date, re-pointing food bundles and issuance lists
 * at the participant objects now held in CurrentBenefitFamily, and building a per-period balance
 * view. That view joins ItemsToIssue, ItemsOnCard, purchase info and card corrections. It also
 * checks whether the units issued for a period stay within a food rule's maximum. The methods
 * share CurrentBundlesForIssuance, ItemsToIssue, ItemsOnCard and CurrentBenefitFamily. The
 * reference updates only match objects by ID against whatever the family holds at the time of the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using EDISDataDefinitions;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using System.Windows.Forms;

namespace TALMEBEX.EBTServices
{
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase,IDistributionPurchaseEBTService
    {

        #region Private Methods        

        /// <summary>
        /// Get Issued items on card 
        /// </summary>
        /// <returns></returns>
        private List<IssuanceItem> GetItemsFromLastIssuance(DateTime firstDate)
        {
            // Stays empty when no earlier issuance is found, so callers always get a list, never
            // null.
            List<IssuanceItem> items = new List<IssuanceItem>();
            cEBTIssuance ebtIss = FindLastEBTIssuance(firstDate, true, false);
            if (ebtIss != null)
            {
                // Keeps only foods whose saved first-use date equals firstDate with a positive
                // quantity. The comparison is against the date part, so a firstDate carrying a
                // time of day matches nothing.
                items = ((from food in ebtIss.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                          where food.FirstUseDtAsSaved.Date == firstDate && food.Quantity > 0
                          select ItemFromIssuedFood(food, null, food.Quantity))
                                    .ToList());
                // ItemFromIssuedFood can yield null for a food, and those entries are dropped
                // here.
                items = (items.FindAll(food => food != null));
            }
            return items;
        }       

        #endregion       

        #region Private Methods     
        
        /// <summary>
        /// Runs through the list of current distribution bundles and updates the issuance and participant references
        /// to be the most current from the benefit family instead of the ones currently in memory.
        /// </summary>
        private void UpdateBundleReferences()
        {
            // Bundles are changed in place, so every holder of these FoodBundle objects sees the
            // new references.
            foreach (FoodBundle fb in CurrentBundlesForIssuance)
            {
                cParticipant participant = fb.Participant;
                cParticipantEBTIssuance oldIssue = fb.Issuance;
                cParticipant newPart = GetParticipant(participant);
                // A bundle whose participant is no longer in the family, or which has no issuance,
                // is left untouched. If the ID is not found in the new participant's list,
                // Issuance becomes null.
                if (newPart != null && oldIssue != null)
                {
                    cParticipantEBTIssuance newIssue = newPart.cParticipantEBTIssuanceList.Find(
                        iss => iss.ID == oldIssue.ID);
                    fb.Participant = newPart;
                    fb.Issuance = newIssue;
                }
            }
        }

        /// <summary>
        /// Matches by ID against all participants of the current family and returns null for a null
        /// input or no match.
        /// </summary>
        private cParticipant GetParticipant(cParticipant oldPart)
        {
            cParticipant participant = null;
            if (oldPart != null)
            {
                participant = CurrentBenefitFamily.AllParticipants.Find(pp => pp.ID == oldPart.ID);
            }
            return participant;
        }

        /// <summary>
        /// Builds a fresh list instead of editing oldList. An issuance is dropped when its
        /// participant or its own ID can't be found in the current family. Each kept issuance gets
        /// its ParticipantReference pointed at the current participant.
        /// </summary>
        private ClientList<cParticipantEBTIssuance> UpdateIssuanceList(
            ClientList<cParticipantEBTIssuance> oldList)
        {
            ClientList<cParticipantEBTIssuance> newList = new ClientList<cParticipantEBTIssuance>();
            foreach (cParticipantEBTIssuance issue in oldList)
            {
                cParticipant newPart = GetParticipant(issue.ParticipantReference);
                if (newPart != null)
                {
                    cParticipantEBTIssuance newIss = newPart.cParticipantEBTIssuanceList.Find(
                            iss => iss.ID == issue.ID);
                    if (newIss != null)
                    {
                        newIss.ParticipantReference = newPart;
                        newList.Add(newIss);
                    }
                }
            }
            return newList;
        }

        /// <summary>
        /// This is really for debugging purpose to quickly see whether anything needs to be issued
        /// for a particular benefit
        /// </summary>
        /// <returns></returns>
        private Dictionary<IssuanceDates, ClientList<EUBalanceToIssueItem>> CreateBalanceToIssueDictionary()
        {
            var balDict = new Dictionary<IssuanceDates, ClientList<EUBalanceToIssueItem>>();
            // Periods are visited in FirstDate order. A period appears in the result only if at
            // least one of its items passes the filter below.
            foreach (IssuanceDates periodDates in ItemsToIssue.Keys.OrderBy(id => id.FirstDate).ToList())
            {
                ClientList<IssuanceItem> items = ItemsToIssue[periodDates];
                ClientList<EUBalanceToIssueItem> balItems = new ClientList<EUBalanceToIssueItem>();
                // True when no bundle for the period has a live issuance, which includes the case
                // where the period has no bundles at all.
                bool allBundlesForPeriodRemoved = CurrentBundlesForIssuance.FindAll(
                    bun => bun.Dates.Equals(periodDates) && !bun.Issuance.Removed).Count == 0;
                foreach (IssuanceItem item in items)
                {
                    List<FoodBundle> bundlesFound = CurrentBundlesForIssuance.FindAll(
                        bun => bun.MatchesIssuanceItem(item));
                    int numBundlesRemoved = bundlesFound.FindAll(bun => bun.Issuance.Removed).Count;
                    // Needs at least one matching bundle. With 2 bundles found and 2 removed it is
                    // true, with 0 found it is false.
                    bool allRemoved = numBundlesRemoved > 0 && numBundlesRemoved == bundlesFound.Count;
                    string sizeDescr = GetContainerSizeDescription(item.ContainerID, true);
                    decimal qtyOnCard = 0;
                    bool foundOnCard = false;
                    if (ItemsOnCard.ContainsKey(periodDates))
                    {
                        IssuanceItem itemOnCard = ItemsOnCard[periodDates].Find(ioc => ioc.Equals(item));
                        if (itemOnCard != null)
                        {
                            foundOnCard = true;
                            qtyOnCard = itemOnCard.Quantity;
                        }
                    }
                    decimal grossQtyPurchase = 0;
                    decimal returnedForInent = 0;
                    decimal undistribQty = 0;
                    bool foundPurchase = false;
                    PurchaseInfo purchInfo = GetPurchaseInfo(item);
                    if (purchInfo != null)
                    {
                        foundPurchase = true;
                        grossQtyPurchase = purchInfo.TotalGrossPurchases;
                        returnedForInent = purchInfo.TotalReturnedFormula;
                        undistribQty = purchInfo.UndistributedQuantity;
                    }
                    decimal cardCorrAdded = FindCardCorrectionQuantity(item, true);
                    decimal cardCorrRemoved = FindCardCorrectionQuantity(item, false);
                    // Net card correction, e.g. 3 added and 1 removed gives 2.
                    decimal totalCardCorr = cardCorrAdded - cardCorrRemoved;
                    bool itemHasCardCorr = FindAllABCCBCItems(periodDates.FirstDate, true).Find(ii => ii.Equals(item)) != null;
                    // Sums the quantities of all matching bundles, removed ones included.
                    decimal qtyNeedToIssue = bundlesFound.Sum(bun => bun.FoodQuantity.ItemQuantityDecimal);
                    bool hasAllBeenRemoved = allBundlesForPeriodRemoved && allRemoved;
                    // An item is left out only when everything for it and its period has been
                    // removed and it is neither on the card, nor corrected, nor purchased. For
                    // example, a removed item still on the card with quantity 2 is kept and
                    // flagged.
                    if (!hasAllBeenRemoved || foundOnCard || itemHasCardCorr || foundPurchase)
                    {
                        EUBalanceToIssueItem balItem = new EUBalanceToIssueItem(
                            item, sizeDescr, grossQtyPurchase, qtyOnCard, returnedForInent,
                            cardCorrAdded, cardCorrRemoved, totalCardCorr, qtyNeedToIssue, undistribQty);
                        balItem.HasAllBeenRemoved = hasAllBeenRemoved;
                        balItem.FoundOnCard = foundOnCard;
                        balItem.HasCardCorrection = itemHasCardCorr;
                        balItem.HasPurchase = foundPurchase;
                        balItems.Add(balItem);
                    }
                }

                if (balItems.Count > 0)
                {
                    balDict.Add(periodDates, balItems);
                }
            }
            return balDict;
        }

        /// <summary>
        /// This method checks the items issued for a period against a rule
        /// </summary>
        /// <param name="ruleToCheck"></param>
        /// <param name="itemsToCheck"></param>
        /// <returns>True if the total units are within the maximum of the rule</returns>
        private bool DetermineViolationForRule(FoodRuleDetail ruleToCheck, IssuanceDates periodToCheck, 
            List<FoodRuleDetail> allRules, out List<IssuanceItem> itemsToCheck, 
            out List<FoodRuleDetail> rulesUsed, out decimal totalUnits, out decimal maxUnits)
        {
            // The out values are set first, so a period missing from ItemsToIssue returns true
            // with empty lists and zero units.
            itemsToCheck = new List<IssuanceItem>();
            rulesUsed = new List<FoodRuleDetail>();
            totalUnits = 0;
            maxUnits = 0;
            bool passesRule = true;
            if (ItemsToIssue.ContainsKey(periodToCheck))
            {
                List<IssuanceItem> itemsToIssue = ItemsToIssue[periodToCheck];
                // Pairs each item with every category container of the rule and keeps items whose
                // ContainerID matches. An item matching more than one category appears more than
                // once.
                itemsToCheck = (from cast in itemsToIssue.SelectMany(item => ruleToCheck.FoodCategoriesByContainer.Values
                                                .Cast<FoodRuleCategory>(), (item, cat) => new { item, cat })
                                where cast.cat.Container.ID == cast.item.ContainerID
                                select cast.item)
                                .ToList();

                List<IssuanceItem> items = itemsToCheck;
                // Collects the distinct participants owning a bundle that matches any checked
                // item, taking the first participant object per ID.
                var userParts = (from bundle in CurrentBundlesForIssuance.Cast<FoodBundle>()
                                 from item in items.Cast<IssuanceItem>()
                                 where bundle.MatchesIssuanceItem(item)
                                 select new { bundle, item })
                                .GroupBy(c => c.bundle.Participant.ID, c => c.bundle.Participant)
                                .Select(parts => parts.FirstOrDefault())
                                .ToList();
                // CheckParticipantRules fills these per-item totals and rulesUsed, and adds to
                // maxUnits through the ref parameter.
                Dictionary<IssuanceItem, double> allTotals = new Dictionary<IssuanceItem, double>();
                foreach (cParticipant part in userParts)
                {
                    CheckParticipantRules(part, allRules, itemsToCheck, itemsToIssue, allTotals, 
                        rulesUsed, ref maxUnits, true);
                }
                // The totals are held as double and converted to decimal for the comparison.
                totalUnits = Convert.ToDecimal(allTotals.Values.Sum());
                // The rule is only judged when the participant checks actually used it; otherwise
                // the period passes. With maxUnits 4 and totalUnits 5 it fails.
                if (rulesUsed.Contains(ruleToCheck))
                {
                    passesRule = maxUnits >= totalUnits;
                }
            }            
            return passesRule;
        }       

        #endregion

    }
}
