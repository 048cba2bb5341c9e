/*
 * Adds missing formula categories to the current period's formula bundles, using the food rule
 * that best fits the family's benefits and purchases. It also gathers the issuances to work with
 * and stamps new issuances with one shared creation time. AddDetailsForFormula collects the
 * formula items, then calls SelectBestFoodRule for any bundle that lacks a compatible food for one
 * of them. SelectBestFoodRule counts food items from the issuances, purchased food and
 * GetNewPurchaseItems. GetBenefitsToIssue builds the issuance list and calls NormalizeCreateDt
 * before returning it.
 */
using System;
using System.Linq;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using System.Collections.Generic;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;

namespace TALMEBEX.EBTServices
{
    public partial class DistributionPurchaseEBTService : TALMEBEX.EBTServices.Interface.BusinessEntities.Internal.FoodBenefitsIssuanceBase, TALMEBEX.EBTServices.Interface.Services.IDistributionPurchaseEBTService
    {
        private void AddDetailsForFormula(ClientList<FoodBundle> bundles, ClientList<cParticipantEBTIssuance> issuancesToUse) 
        {
            IssuanceDates currPeriod = new IssuanceDates(CurrentPeriodIssuanceDate, ""); 
            var formulaBundles = bundles.Cast<FoodBundle>().Where(bundle => bundle.DetailForFoodQuantity.Category.IsFormula && bundle.Dates.Equals(currPeriod)).ToList(); 
            // Groups the bundles by container ID and builds one IssuanceItem from the first bundle
            // in each group, so each container appears once.
            List<IssuanceItem> formItems = formulaBundles.GroupBy(bundle => bundle.DetailForFoodQuantity.Category.Container.ID).Select(bundleGroup => new IssuanceItem(bundleGroup.First())).ToList();
            // Formula items from the last issuance are added only if no equal item is already
            // listed; purchased food on the next lines is filtered the same way.
            List<IssuanceItem> lastIssuanceFormula = this.GetItemsFromLastIssuance(currPeriod.FirstDate).FindAll(ii => IsItemFormula(ii) && !formItems.Exists(fi => fi.Equals(ii))); 
            formItems.AddRange(lastIssuanceFormula); 
            List<IssuanceItem> purchasedItemsFormula = PurchasedFood.FindAll(ii => this.IsItemFormula(ii) && !formItems.Exists(fi => fi.Equals(ii))); 
            formItems.AddRange(purchasedItemsFormula); 
             
            foreach (FoodBundle bundle in formulaBundles) { 
                // A bundle is changed only when at least one collected formula item has no
                // compatible food in it.
                if (formItems.Exists(ii => !bundle.HasCompatibleFood(ii, false)))
                { 
                    List<TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom.FIFoodQty> notInBundle;
                    List<FoodRuleDetail> rules = this.GetFoodRulesForIssuance(bundle.Issuance, currPeriod.FirstDate, out notInBundle, true);
                    FoodRuleDetail ruleToUse = SelectBestFoodRule(rules, issuancesToUse, currPeriod.FirstDate); 
                    if (ruleToUse != null) 
                    {
                        // Pairs each formula category of the rule with each formula item that has
                        // the same container ID and is still incompatible with the bundle. The
                        // pairs are grouped by container and the first category is kept, so two
                        // incompatible items in one container add a single category.
                        FoodRuleCategory[] catArray = ruleToUse.FoodCategoriesByContainer.Values.Cast<FoodRuleCategory>().Where(cat => cat.IsFormula).SelectMany(cat => formItems.Cast<IssuanceItem>(), ((cat, formItem) => new { cat, formItem })).Where(c => (c.cat.Container.ID == c.formItem.ContainerID) && !bundle.HasCompatibleFood(c.formItem, false)).GroupBy(c => c.cat.Container.ID, c => c.cat).Select((cats => cats.FirstOrDefault())).ToArray();
                        
                        catArray.ToList().ForEach(cat => bundle.AddBundleDetail(cat, ruleToUse, rules));
                    } 
                } 
            } 
        }

        /// <summary>
        /// Returns the only rule when the list has one entry. Otherwise it returns the rule whose
        /// category containers match the most collected food items; on a tie the earlier rule
        /// stays, because the test is a strict greater-than. An empty list returns null, which
        /// AddDetailsForFormula checks for.
        /// </summary>
        private FoodRuleDetail SelectBestFoodRule(List<FoodRuleDetail> ruleList, ClientList<cParticipantEBTIssuance> issuancesToUse, DateTime firstDate)
        {
            FoodRuleDetail rule = null;

            if (ruleList.Count == 1)
            {
                rule = ruleList[0];
            }
            else
            {
                List<FIFoodQty> foodItems = issuancesToUse.Cast<cParticipantEBTIssuance>().SelectMany(issue => issue.FoodItems.Cast<FIFoodQty>(), (issue, foodq) => new { issue, foodq }).Where(c => c.issue.FirstUseDtAsSaved.Value.Date == firstDate).Select(c => c.foodq).ToList();
                // Purchased items are added only for containers not yet in the list, so issued
                // quantities win over purchases for the same container.
                foodItems.AddRange(PurchasedFood.Cast<IssuanceItem>().Where(item => !foodItems.Exists(fi => fi.ContainerID == item.ContainerID)).Select(item => CreateFoodQuantity(item, false)));

                // Runs after the purchased items are added, so new-purchase items are also skipped
                // for containers that purchases have already covered.
                foodItems.AddRange(GetNewPurchaseItems(firstDate).Cast<IssuanceItem>().Where(item => !foodItems.Exists(fi => fi.ContainerID == item.ContainerID)).Select(item => CreateFoodQuantity(item, false)));
               
                // Starting at -1 means the first rule is chosen even when it matches no items. For
                // example, rules with 0, 2 and 2 matches give the second rule.
                int max = -1;
                foreach (FoodRuleDetail r in ruleList)
                {
                    int cnt = (from fi in foodItems where r.FoodCategoriesByContainer.Values.Any(fc => fc.Container.ID == fi.ContainerID) select fi).Count();
                    if (cnt > max)
                    {
                        max = cnt;
                        rule = r;
                    }
                }
            }
            return rule;
        }

        /// <summary>
        /// Keeps the items from the last issuance whose new purchase quantity is above zero.
        /// </summary>
        private List<IssuanceItem> GetNewPurchaseItems(DateTime firstDate)
        {
            List<IssuanceItem> issuanceItemList = new List<IssuanceItem>();
            foreach (IssuanceItem item in GetItemsFromLastIssuance(firstDate))
            {
                if (FindPurchaseQuantityNew(item) > 0)
                {
                    issuanceItemList.Add(item);
                }
            }
            return issuanceItemList;
        }

        /// <summary>
        /// Starts with every new issuance. A deleted issuance is added back unless the last EBT
        /// issuance found for its first-use date has type code "REMO". The result is sorted with
        /// the latest first-use date first.
        /// </summary>
        private ClientList<cParticipantEBTIssuance> GetBenefitsToIssue()
        {
            List<cParticipantEBTIssuance> issuancesToUse = new List<cParticipantEBTIssuance>();
            issuancesToUse.AddRange(NewIssuances);

            foreach (cParticipantEBTIssuance issue in DeletedIssuances)
            {
                cEBTIssuance issuance = FindLastEBTIssuance(issue.FirstUseDtAsSaved.Value.Date, false, false);
                if (issuance == null || issuance.EBTIssueTypeCd != "REMO")
                    issuancesToUse.Add(issue);
            }

            // Runs before returning, so new issuances carry fresh creation times when callers get
            // the list.
            NormalizeCreateDt();

            return new ClientList<cParticipantEBTIssuance>(issuancesToUse.OrderByDescending(ii => ii.FirstUseDtDate));
        }


        private void NormalizeCreateDt()
        {
            ClientList<cParticipant> participants;
            // Includes deceased and overage participants only when the clinic service is set to
            // show them.
            if (ClinicService.ShowingOverAgeAndDeceased)
                participants = CurrentBenefitFamily.CurrentParticipantsIncludingDeceasedAndOveraged;
            else
                participants = CurrentBenefitFamily.CurrentParticipants;

            List<cParticipantEBTIssuance> todaysNewIssueItems = participants.Cast<cParticipant>().SelectMany(part => part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>(), (part, issue) => new { part, issue }).Where(c => c.issue.isNew).Select(c => c.issue).ToList();

            // Read once so that every new issuance gets the same timestamp and date.
            DateTimeOffset now = DateTimeOffset.Now;
            foreach (cParticipantEBTIssuance issue in todaysNewIssueItems)
            {
                issue.CreateDt = now;
                issue.CreateDtAsSaved = now;
                issue.CreateDtDate = now.Date;
            }
        }
    }
}
