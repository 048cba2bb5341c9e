/*
 * Implements the food-issuance EBT service interface explicitly. Nearly every interface member
 * forwards to the class's own member of the same name. The private helper totals returned formula
 * for an issuance item on a card. It finds the latest issuance whose issued food has the item's
 * use dates, caps the window at the card's latest HOTC transaction when the card is hot, and then
 * sums matching returns by participants in the current income family.
 */
using System;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.Services;
using Microsoft.Practices.CompositeUI;

namespace TALMEBEX.EBTServices
{
    public partial class FoodIssuanceEBTService : TALMEBEX.EBTServices.Interface.BusinessEntities.Internal.FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
    {
        /// <summary>
        /// Explicit interface implementation that forwards to the class property, so callers
        /// holding the interface see the same value as the class. The following properties follow
        /// the same pattern.
        /// </summary>
        cBenefitFamily IFoodIssuanceEBTService.CurrentBenefitFamily
        {
            get
            {
                return this.CurrentBenefitFamily;
            }
        }
        cIncomeFamily IFoodIssuanceEBTService.CurrentIncomeFamily
        {
            get
            {
                return this.CurrentIncomeFamily;
            }
        }

        bool IFoodIssuanceEBTService.AnyTransfersPending
        {
            get
            {
                return this.AnyTransfersPending;
            }
        }
        DateTime IFoodIssuanceEBTService.CurrentPeriodIssuanceDate
        {
            get
            {
                return this.CurrentPeriodIssuanceDate;
            }
        }

        cEBTCard IFoodIssuanceEBTService.MostRecentActiveCard
        {
            get { return this.MostRecentActiveCard; }
        }

        cEBTCard IFoodIssuanceEBTService.MostRecentHotCard
        {
            get { return this.MostRecentHotCard; }
        }

        cEBTCard IFoodIssuanceEBTService.CurrentActiveCard
        {
            get { return this.CurrentActiveCard; }
        }

        cEBTCard IFoodIssuanceEBTService.CurrentHotCard
        {
            get { return this.CurrentHotCard; }
        }
        /// <summary>
        /// Returns 0 when no issuance on the card carries food with the item's first and last use
        /// dates.
        /// </summary>
        private decimal FindReturnedFormulaForTransfer(Interface.BusinessEntities.Custom.IssuanceItem item, cEBTCard card)
        {
            decimal result = 0;
            // I need to find the formulas associated with this item
            DateTime firstUsageDate  = item.PeriodDates.FirstDate;
            DateTime lastUsageDate = item.PeriodDates.LastDate;
            // Compares saved use dates by date only and keeps the newest IssueDt among matches.
            // The nullable cast makes FirstOrDefault yield null rather than a default timestamp
            // when nothing matches.
            DateTimeOffset? returnStartDt = card.cEBTIssuanceList.Cast<cEBTIssuance>().SelectMany(issue =>
                        issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>(),
                    (issue, food) => new { issue, food }).Where(c => {
                    return (c.food.FirstUseDtAsSaved.Date == firstUsageDate.Date) && 
                        (c.food.LastUseDtAsSaved.Date == lastUsageDate.Date);
                    }).OrderByDescending(c=>c.issue.IssueDt).Select(c=>(DateTimeOffset?) c.issue.IssueDt).FirstOrDefault();
            if (returnStartDt != null)
            {
                // look at all returns that were before a hot card following this item
                DateTimeOffset returnEndDt = DateTimeOffset.MaxValue;
                if (card.IsAHotCard == true)
                {
                    returnEndDt = card.cEBTCardTransactionList.Cast<cEBTCardTransaction>().Where(tran =>
                        ((tran.EBTTransactionTypeCd.Trim() == "HOTC") && (tran.TransactionDt != null))
                        ).OrderByDescending(tran=>tran.TransactionDt).Select(tran=>(DateTimeOffset) tran.TransactionDt).FirstOrDefault();
                }
                // Only participants whose current income family ID equals the current income
                // family's ID contribute. Each of their returned formulas is paired with them.
                var formulasAsWeSoldTheseItems = from p in this.CurrentBenefitFamily.CurrentParticipants.Cast<cParticipant>()
                          where (p.CurrentParticipantIncFamily != null) && (p.CurrentParticipantIncFamily.IncF_ID == this.CurrentIncomeFamily.ID)
                          from retForm in p.cReturnedFormulaList.Cast<cReturnedFormula>()
                          select new { part = p, retForm };
                var validFormulasToRestore = formulasAsWeSoldTheseItems.Where(c =>
                {
                    // Both date bounds are inclusive, and only the first-use date is checked. For
                    // example, if the item was issued on day 3 and hot-carded on day 10, a return
                    // on day 5 counts but one on day 12 does not.
                    if ((c.retForm.PCon_ID == item.ContainerID) && (c.retForm.FirstUseDtToUse.Date == firstUsageDate.Date) &&
                        (c.retForm.ReturnDt >= returnStartDt.Value) && (c.retForm.ReturnDt <= returnEndDt))
                        return true;
                    else
                        return false;
                }).Select(c=>c.retForm);
                // Summing an empty set gives 0.
                result = validFormulasToRestore.Sum(rf => (decimal) rf.Quantity);
            }
            return result;
        }

        /// <summary>
        /// Forwards to the class's TransferDatePending with the same first date.
        /// </summary>
        bool IFoodIssuanceEBTService.TransferDatePending(DateTime firstDate)
        {
            return this.TransferDatePending(firstDate);
        }
    }
}
