/*
 * Gathers the food benefits to move off hot-carded EBT cards for each issuance period.
 * GetFoodToTransfer walks the periods and asks GetHotCardsForTransfer for that period's hot cards.
 * For each card it appends CBC food and hot-card food to one shared result list. Active-card food
 * is added only when the result is not for display.
 */
#region UsingDirectives

using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;
using System.Collections.Generic;
using System.Linq;

#endregion UsingDirectives

namespace TALMEBEX.EBTServices
{
    public partial class FoodIssuanceEBTService : FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
    {
        /// <summary>
        /// Returns the family's hot cards that have a HOTC transaction. Only transactions effective
        /// after the latest matching TRAN issuance count when one exists; the result is an empty
        /// list if none qualify.
        /// </summary>
        private List<cEBTCard> GetHotCardsForTransfer(IssuanceDates periodDates)
        {
            List<cEBTCard> cards = new List<cEBTCard>();
            // The latest TRAN issuance whose unique issuance first-use date equals the period's
            // first date, or null when none matches.
            cEBTIssuance latestTran = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                .SelectMany((card) => card.cEBTIssuanceList.Cast<cEBTIssuance>(), (card, issue) => new { card, issue })
                .Where(c => (c.issue.EBTIssueTypeCd.Trim() == "TRAN"))
                .SelectMany((c) => c.issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>(), (c, unique) => new { c, unique })
                .Where(y => y.unique.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date)
                .OrderByDescending(c => c.c.issue.IssueDt)
                .Select(c => c.c.issue)
                .FirstOrDefault();

            // A transfer issued on the 10th excludes a card hot-carded on the 5th but keeps one
            // hot-carded on the 12th.
            if (latestTran != null)
            {
                // Distinct keeps first occurrences, so cards stay ordered by their earliest
                // qualifying HOTC date.
                cards = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                    .Where((card) => (card.IsAHotCard))
                    .SelectMany((card) => card.cEBTCardTransactionList.Cast<cEBTCardTransaction>(), (card, tran) => new { card, tran })
                    .Where(c => c.tran.EBTTransactionTypeCd.Trim() == "HOTC" && c.tran.HotCardEffectiveDt > latestTran.IssueDt)
                    .OrderBy(c => c.tran.HotCardEffectiveDt)
                    .Select((c) => c.card)
                    .Distinct()
                    .ToList();
            }
            else
            {
                // With no matching transfer, every HOTC transaction on a hot card qualifies.
                cards = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                    .Where((card) => (card.IsAHotCard))
                    .SelectMany((card) => card.cEBTCardTransactionList.Cast<cEBTCardTransaction>(), (card, tran) => new { card, tran })
                    .Where(c => c.tran.EBTTransactionTypeCd.Trim() == "HOTC")
                    .OrderBy(c => c.tran.HotCardEffectiveDt)
                    .Select((c) => c.card)
                    .Distinct()
                    .ToList();
            }
            return cards;
        }

        private List<IssuanceItem> GetFoodToTransfer(List<IssuanceDates> allDatesToTransfer, bool forDisplay)
        {
            List<IssuanceItem> toTransfer = new List<IssuanceItem>();
            // Results from all periods accumulate in toTransfer, so one card can contribute items
            // for several periods.
            foreach(IssuanceDates periodDates in allDatesToTransfer)
            {
                foreach (cEBTCard card in GetHotCardsForTransfer(periodDates))
                {
                    AddCBCFoodToTransfer(periodDates, card, toTransfer);
                    AddHotCardFoodToTransfer(periodDates, card, toTransfer);
                }
                // Display requests skip active-card food and instead clear the purchased food held
                // by DistService.
                if (!forDisplay)
                {
                    AddActiveCardFoodToTransfer(periodDates, toTransfer);
                }
                else
                {
                    DistService.ClearPurchasedFood();
                }
            }
            return toTransfer;
        }

    }
}
