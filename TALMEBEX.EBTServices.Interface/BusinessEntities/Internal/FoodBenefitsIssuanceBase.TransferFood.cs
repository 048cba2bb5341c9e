/*
 * Merges the foods issued on a card for one first-use date into a shared transfer list, taking
 * them only from the most recent issuance that covers that date. The caller's list accumulates
 * across calls, so foods already in it have their quantities added to rather than being listed
 * again.
 */
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
    public partial class FoodBenefitsIssuanceBase
    {
        /// <summary>
        /// Only foodToTransfer is changed; when ignoreTransfer is true, issuances typed "TRAN" are
        /// left out of both the date search and the food gathering.
        /// </summary>
        private void AddFoodToTransfer(DateTime firstDate, cEBTCard cardToUse, List<cEBTIssuedFood> foodToTransfer, bool ignoreTransfer = false)
        {
            // A null card adds nothing.
            if (cardToUse != null)
            {
                // The date comes from unique issuances whose first-use day matches; if none match,
                // this is default(DateTimeOffset).
                DateTimeOffset lastIssueDate = (from issue in cardToUse.cEBTIssuanceList.Cast<cEBTIssuance>() where ignoreTransfer ? issue.EBTIssueTypeCd != "TRAN" : true from unique in issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>() where unique.FirstUseDtAsSaved.Date == firstDate.Date select issue).OrderByDescending(e => e.IssueDtAsSaved).Select(e => e.IssueDtAsSaved).FirstOrDefault();

                // Every issuance sharing lastIssueDate contributes, not just one; transfers too
                // unless ignoreTransfer is set.
                foreach (cEBTIssuedFood food in (from issue in cardToUse.cEBTIssuanceList.Cast<cEBTIssuance>() where issue.IssueDtAsSaved == lastIssueDate where ignoreTransfer ? issue.EBTIssueTypeCd != "TRAN" : true from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>() where food.FirstUseDtAsSaved.Date == firstDate.Date select food).ToList())
                {
                    // Entries match on PCon_ID and first-use day; e.g. existing 2 plus issued 3
                    // gives 5. New entries are clones, so later additions change the clone, not
                    // the card's food.
                    cEBTIssuedFood existingFood = foodToTransfer.Find(eif => eif.PCon_ID == food.PCon_ID && eif.FirstUseDtAsSaved.Date == firstDate.Date);
                    if (existingFood != null)
                        existingFood.Quantity += food.Quantity;
                    else
                        foodToTransfer.Add(food.CloneMe());
                }
            }
        }
    }
}
