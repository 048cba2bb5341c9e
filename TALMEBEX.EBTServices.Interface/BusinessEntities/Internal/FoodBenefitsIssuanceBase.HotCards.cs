/*
 * Finds which of the family's hot-carded cards holds food first used on a given day, choosing the
 * one hot-carded most recently. Two parallel queries search the food on each card's issuances and
 * on its adjustments, and the method keeps whichever result has the later hot-card time.
 */
using System;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
    public partial class FoodBenefitsIssuanceBase
    {
        //returns the most recently hot-carded card holding food first used on firstDate
        protected cEBTCard LatestHotCardWithFoodForDate(DateTime firstDate)
        {
            // Stays null when neither query finds a match.
            cEBTCard result = null;
            // Pairs each card with the family's transactions that belong to it, are typed "HOTC"
            // and carry a date. It then expands the card's issued food and matches first use by
            // calendar day, ignoring the time. Sorting newest first and taking FirstOrDefault
            // gives the latest hot-card time, or null.
            Tuple<DateTime, cEBTCard> firstIssueDate = (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                    from ctrans in CurrentIncomeFamily.MostRecentTransactionList.Cast<cEBTCardTransaction>().Select(ct=> new {card=card, ctrans=ct})
                    where (ctrans.ctrans.EBTC_ID == card.ID) &&
                        (ctrans.ctrans.TransactionDt != null) &&
                        (ctrans.ctrans.EBTTransactionTypeCd == "HOTC")
                    from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                    from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>().Select(f=> new {ctr=ctrans, f=f})
                    where food.f.FirstUseDtAsSaved.Date == firstDate.Date
                    orderby food.ctr.ctrans.TransactionDt descending
                    select new Tuple<DateTime, cEBTCard>(food.ctr.ctrans.TransactionDt.Value.DateTime, food.ctr.card)
                ).FirstOrDefault();

            // Same search over adjustment food, whose first-use date can be null; such rows are
            // skipped.
            Tuple<DateTime, cEBTCard> firstAdjustDate = (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                from ctrans in CurrentIncomeFamily.MostRecentTransactionList.Cast<cEBTCardTransaction>().Select(ct => new { card = card, ctrans = ct })
                where (ctrans.ctrans.EBTC_ID == card.ID) &&
                    (ctrans.ctrans.TransactionDt != null) &&
                    (ctrans.ctrans.EBTTransactionTypeCd == "HOTC")
                from adjust in card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                from food in adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>().Select(f => new { ctr = ctrans, f = f })
                where food.f.FirstUseDtAsSaved != null && food.f.FirstUseDtAsSaved.Value.Date == firstDate.Date
                orderby food.ctr.ctrans.TransactionDt descending
                select new Tuple<DateTime, cEBTCard>(food.ctr.ctrans.TransactionDt.Value.DateTime, food.ctr.card)
                ).FirstOrDefault();

            if (firstIssueDate != null && firstAdjustDate != null)
            {
                // A strict comparison, so on a tie the adjustment's card wins: issue and
                // adjustment both at 10:00 give the adjustment's card.
                result = firstIssueDate.Item1 > firstAdjustDate.Item1 ? firstIssueDate.Item2 : firstAdjustDate.Item2;
            }
            else if (firstIssueDate != null)
            {
                result = firstIssueDate.Item2;
            }
            else if (firstAdjustDate != null)
            {
                result = firstAdjustDate.Item2;
            }
            // Null when no hot-carded card holds food first used on that day.
            return result;
        }
    }
}
