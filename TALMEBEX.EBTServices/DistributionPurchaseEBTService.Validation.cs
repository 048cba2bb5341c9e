/*
 * Checks the food items chosen for the current benefit period against the food rules of that
 * period's bundles, and raises an error alert for each distinct group of rules whose unit limit is
 * exceeded. The period comes from CurrentPeriodIssuanceDate through GetIssuanceDates; each rule is
 * tested by DetermineViolationForRule.
 */
namespace TALMEBEX.EBTServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ClinicServicesDataModule.Interface.BusinessEntities.Custom;
    using EBTServices.Interface.BusinessEntities.Custom;
    using EBTServices.Interface.BusinessEntities.Helpers;
    using EBTServices.Interface.BusinessEntities.Internal;
    using EBTServices.Interface.Services;
    using Infrastructure.Interface.BusinessEntities;

    ///-----------------------------------------------------------------------------------------------
    /// <summary>
    /// Client Distribution Purchase Procedure
    /// </summary>
    ///-----------------------------------------------------------------------------------------------
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
    {
        /// <summary>
        /// Returns false and fills alerts when any violation is found; when ItemsToIssue has no
        /// entry for the current period, nothing is checked and true is returned.
        /// </summary>
        public bool ValidateItemsToIssue(out ClientList<Alert> alerts)
        {
            // display violations for current period set of food bundles
            var alertHelper = new AlertHelper(base.ErrorService);
            var ok = true;
            var startDate = this.CurrentPeriodIssuanceDate;
            DateTime endDate = default(DateTime);
            // GetIssuanceDates can move startDate through ref and supplies endDate; the resulting
            // pair is the key looked up in ItemsToIssue.
            this.GetIssuanceDates(ref startDate, out endDate, false);
            IssuanceDates currPeriod = new IssuanceDates(startDate, endDate);

            if (this.ItemsToIssue.ContainsKey(currPeriod))
            {
                // Rule details are grouped by FoodRuleID and only the first of each group is kept,
                // so a rule shared by two bundles in the period is checked once.
                var rules = (from bundle in this.CurrentBundlesForIssuance.Cast<FoodBundle>()
                             where bundle.Dates.Equals(currPeriod)
                             from detail in bundle.DetailForFoodQuantity.RulesForDetail.Cast<FoodRuleDetail>()
                             select new { bundle, detail }).GroupBy(c => c.detail.FoodRule.FoodRuleID, c => { return c.detail; }).Select(grouped => grouped.FirstOrDefault()).ToList();

                var violations = new List<Tuple<IEnumerable<IssuanceItem>, IEnumerable<FoodRuleDetail>, decimal, decimal>>();
                foreach (FoodRuleDetail rule in rules)
                {
                    List<FoodRuleDetail> rulesUsed;
                    List<IssuanceItem> items;
                    decimal unitsUsed;
                    decimal unitsAvailable;
                    // A false result means the rule is exceeded; it is skipped when a stored
                    // violation has the same rule count and all its rules are in rulesUsed, so
                    // rules A and B found from A and again from B yield one alert.
                    if (!this.DetermineViolationForRule(rule, currPeriod, rules, out items, out rulesUsed, out unitsUsed, out unitsAvailable) && !violations.Exists(vio => vio.Item2.Count() == rulesUsed.Count && vio.Item2.Except(rulesUsed).Count() == 0))
                    {
                        violations.Add(new Tuple<IEnumerable<IssuanceItem>, IEnumerable<FoodRuleDetail>, decimal, decimal>(items.OrderBy(it => it.Description), rulesUsed.OrderBy(rul => rul.Name), unitsUsed, unitsAvailable));
                    }
                }
                if (violations.Count > 0)
                {
                    ok = false;
                    // Sorting by the first rule name orders the alerts alphabetically, since each
                    // rule list was already sorted by name.
                    violations.OrderBy(vio => vio.Item2.FirstOrDefault().Name).ToList().ForEach(vio => alertHelper.Error31044MaxUnitsExceeded(vio.Item1.ToList(), vio.Item2.ToList(), currPeriod, vio.Item3, vio.Item4));
                }
            }
            alerts = alertHelper.CurrentAlerts;
            return ok;
        }
    }
}
