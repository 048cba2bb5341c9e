/*
 * Collects the first-use dates of benefits on cards that are not active, starting from the current
 * period's issuance date, and keeps those not already matched on the family's active or hot cards.
 * If no inactive card has a HOTC transaction with an effective date, the result is empty.
 * Otherwise dates come from unique issuances and from B2I or MAN adjustment food entries on
 * inactive cards, merged and sorted. Each date is then dropped when both an issue test and an
 * adjustment test pass against issuances on active or hot cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX;
using TALMEBEX.Infrastructure.Interface.WICExtensions;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;


namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
  public partial class FoodBenefitsIssuanceBase
    {
      /// <summary>
      /// Returns the surviving dates in ascending order, or an empty list when there is no
      /// qualifying hot-card transaction.
      /// </summary>
      protected List<DateTime> GetTransferDatesFromIssuances()
      {
        List<DateTime> transferDates = new List<DateTime>();

        // Only the date part of this value is used in the comparisons below, so its time of day
        // never excludes an entry.
        DateTime issueDate = CurrentPeriodIssuanceDate;

        //find unique & adjust food sums
        Dictionary<Guid, Decimal> adjustFoodCounter = new Dictionary<Guid, decimal>();

        // Picks the inactive-card HOTC transaction with the latest HotCardEffectiveDt; codes are
        // trimmed so padded values still match, and the result is null when none exists.
        cEBTCardTransaction maxCardTransaction = (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => !card.IsAnActiveCard)
                                                  from tran in card.cEBTCardTransactionList.Cast<cEBTCardTransaction>()
                                                  select new { card, tran })
                                                   .Where(e => e.tran.EBTTransactionTypeCd.Trim() == "HOTC" && e.tran.HotCardEffectiveDt != null)
                                                    .OrderByDescending(e => e.tran.HotCardEffectiveDt.Value).Select(e => e.tran).FirstOrDefault();

        if (maxCardTransaction != null)
        {
          // Hot-card issuances are later compared to this instant. The issuance dictionary below
          // keeps, for each saved first-use value, the issuance with the latest IssueDt, because
          // the descending sort runs before grouping; it is keyed by that value's calendar date.
          DateTimeOffset latestHotcardDt = maxCardTransaction.HotCardEffectiveDt.Value;
          //find issurance with a value, group by save date
          Dictionary<DateTime, cEBTIssuance> issueGroupHash = (from cardIssue in (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => !card.IsAnActiveCard)
                                                                                  from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                                                                                  select new { card, issue })
                                                               from unique in cardIssue.issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                                                               select new { cardIssue, unique }).Where(e => e.unique.FirstUseDtAsSaved.Date >= issueDate.Date)
                                                .OrderByDescending(e => e.cardIssue.issue.IssueDt)
                                                .GroupBy(e => e.unique.FirstUseDtAsSaved, e => new Tuple<DateTime, cEBTIssuance>(e.unique.FirstUseDtAsSaved.Date, e.cardIssue.issue))
                                                .Where(issueGroup => issueGroup.FirstOrDefault() != null)
                                                .Select(issueGroup => issueGroup.FirstOrDefault())
                                                .ToDictionary(tup => tup.Item1, tup => tup.Item2);

          // Adjustment food entries need a saved first-use date; the counter is handed to
          // CreateAdjustmentTuple. GroupBy buffers every element before yielding groups, so all
          // CreateAdjustmentTuple calls have run before the group filter, and the counter test
          // gives the same answer for every group: all groups are kept or none are.
          Dictionary<DateTime, cEBTAdjustmentTransaction> adjustGroupHash = (from cardAdjust in
                                                                     (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => !card.IsAnActiveCard)
                                                                      from adjust in card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                                                                      select new { card, adjust })
                                                                      .Where(e => e.adjust.TransTypeCd.Trim() == "B2I" || e.adjust.TransTypeCd.Trim() == "MAN")

                                                                  from food in cardAdjust.adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                                                                  select new { cardAdjust, food })
                                                                   .Where(e => e.food.FirstUseDtAsSaved != null && e.food.FirstUseDtAsSaved.Value.Date >= issueDate.Date)
                                                                   .OrderBy(e => e.food.FirstUseDtAsSaved.Value.Date)
                                                                   .GroupBy(e => e.food.FirstUseDtAsSaved.Value.Date, e => CreateAdjustmentTuple(e.food, e.cardAdjust.adjust, adjustFoodCounter))
                                                                   .Where(adjustGroup => adjustGroup.FirstOrDefault() != null && adjustFoodCounter.Values.Where(qty => qty > 0.0m).Count() > 0)
                                                                   .Select(adjustGroup => adjustGroup.FirstOrDefault())
                                                                   .ToDictionary(tup => tup.Item1, tup => tup.Item2);

          // Dates from issuances are added first.
          transferDates.AddRange(issueGroupHash.Keys);

          // Adjustment dates already present as issuance dates are skipped, so a date appears at
          // most once from each source.
          transferDates.AddRange(adjustGroupHash.Keys.Except(issueGroupHash.Keys));

          // Sorting gives the ascending order the caller receives.
          transferDates.Sort();

          // Removals are gathered and applied after the loop, because changing transferDates
          // inside its own foreach would throw.
          List<DateTime> datesToRemove = new List<DateTime>();

          foreach (DateTime dateToTransfer in transferDates)
          {
            // Both flags start true, so a date missing from either dictionary passes that test by
            // default.
            bool issueCondition = true; //reload non-hotcard-reload/refund issue date 'is not reload-refund' condition
            bool adjustCondition = true; //adjustment date condition

            //find transfer date relative to date creation sequence, ignore to add reload-refund date because it causes the dup when split out HOTC.    

            if (issueGroupHash.ContainsKey(dateToTransfer))
            {
              cEBTIssuance theIssue = issueGroupHash[dateToTransfer];


              // An issuance of type REMO passes the issue test on its own.
              issueCondition = theIssue.EBTIssueTypeCd.IsEqual("REMO"); //reload-refund type?
              if (!issueCondition) //no, either test transfer dates
              {
                // Otherwise the test passes only when an active or hot card holds a REMO or TRAN
                // issuance issued no earlier than this one and after the latest hot-card date,
                // with a unique issuance first used on this date; IssueDt is implicitly converted
                // to DateTimeOffset for that comparison.
                issueCondition =
                (from cardIssue in (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => card.IsAnActiveCard || card.IsAHotCard)
                                    from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                                    select new { card, issue })
                                    .Where(e => e.issue.IssueDt >= theIssue.IssueDt &&
                                    (e.issue.EBTIssueTypeCd.Trim() == "REMO" || e.issue.EBTIssueTypeCd.Trim() == "TRAN") 
                                    && e.issue.IssueDt > latestHotcardDt)
                 from unique in cardIssue.issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                 select new { cardIssue, unique })
                          .Where(e => e.unique.FirstUseDtAsSaved.Date == dateToTransfer)
                          .Select(e => e.cardIssue.issue).Count() > 0;
              }
            }

            // The adjustment test is only evaluated when the issue test has passed.
            if (issueCondition)
            {
              if (adjustGroupHash.ContainsKey(dateToTransfer))
              {
                cEBTAdjustmentTransaction theAdjust = adjustGroupHash[dateToTransfer];
                // Passes when an active or hot card has a TRAN issuance dated on or after the
                // adjustment's transaction date with a unique issuance first used on this date; a
                // null TransactionDt makes it fail.
                adjustCondition =
                 ((from cardIssue in (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => card.IsAnActiveCard || card.IsAHotCard)
                                      from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                                      select new { card, issue })
                                      .Where(e =>
                                      theAdjust.TransactionDt.HasValue
                                      &&
                                      e.issue.IssueDt >= theAdjust.TransactionDt.Value
                                      &&
                                      e.issue.EBTIssueTypeCd.Trim() == "TRAN"
                                      )
                  from unique in cardIssue.issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                  select new { cardIssue, unique })
                  .Where(e => e.unique.FirstUseDtAsSaved.Date == dateToTransfer)
                  .Select(e => e.cardIssue.issue).Count() > 0);
              }
            }


            // Example: a date with only a REMO issuance keeps both flags true and is removed,
            // while an adjustment-only date with no matching TRAN issuance fails the adjustment
            // test and stays.
            if (adjustCondition && issueCondition)
            {
              datesToRemove.Add(dateToTransfer);
            }
          }

          // Removes every marked date from the list.
          transferDates.RemoveAll(dtt => datesToRemove.Contains(dtt));

        }

        // Empty when there is no qualifying HOTC transaction, or when every gathered date was
        // removed.
        return transferDates;

      }

    }
}
