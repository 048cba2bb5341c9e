/*
 * Moves food for one issuance period from a hot card into a transfer list. Manual adjustments made
 * on the hot card after its latest matching issuance are merged into the transfer items by
 * container. If the card has no issuance for the period, only adjustments are moved. Each affected
 * item is then reduced by the ARF purchases made in the period, net of returned formula. The
 * purchase lookup also adds its purchase total to the distribution service's purchased quantity
 * for the item.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.ObjectBuilder;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.CodeController.Interface;
using TALMEBEX.CodeController.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.FoodRuleController.Interface;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
#endregion
namespace TALMEBEX.EBTServices
{
  public partial class FoodIssuanceEBTService : TALMEBEX.EBTServices.Interface.BusinessEntities.Internal.FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
  {
    private void AddCBCFoodToTransfer(IssuanceDates periodDates, cEBTCard hotCard, List<IssuanceItem> foodToTransfer)
    {
      // Stays at the minimum date when no issuance matches, so every dated manual adjustment in
      // the period qualifies.
      DateTime earliestCBCDate = DateTime.MinValue;
      bool adjustmentsOnly = false;
      // Latest issuance on the hot card holding any food whose saved first and last use dates
      // equal the period's dates.
      var lastHotCardIssue =
        (from issue in hotCard.cEBTIssuanceList.Cast<cEBTIssuance>()
         from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
         where food.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date
               && food.LastUseDtAsSaved.Date == periodDates.LastDate.Date
         orderby issue.IssueDt descending
         select issue).FirstOrDefault();
      if (lastHotCardIssue != null)
      {
        earliestCBCDate = lastHotCardIssue.IssueDt.DateTime;
      }
      else
      {
        adjustmentsOnly = true;
      }

      // Keeps only "MAN" adjustments dated after the cutoff that have a quantity and matching
      // period dates; an adjustment with no transaction date is excluded.
      var hotCardSupplements = (from adjust in hotCard.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                                from food in adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                                where (adjust.TransTypeCd.Trim() == "MAN"
                                       && (adjust.TransactionDt.HasValue? adjust.TransactionDt.Value > earliestCBCDate : false)
                                       && food.Quantity.HasValue && food.FirstUseDtAsSaved.HasValue &&
                                       food.FirstUseDtAsSaved.Value.Date == periodDates.FirstDate.Date
                                       && food.LastUseDtAsSaved.HasValue &&
                                       food.LastUseDtAsSaved.Value.Date == periodDates.LastDate.Date)
                                select
                                  food).ToList();
      List<IssuanceItem> processedFood = new List<IssuanceItem>();
      foreach (var food in hotCardSupplements)
      {
        // Matching on container and period merges several adjustments into one item; two
        // adjustments of 2 and 3 for one container add 5 to it.
        var item = foodToTransfer.Find(ef => ef.ContainerID == food.PCon_ID
                       && ef.PeriodDates.Equals(periodDates));
        if (item != null)
        {
          item.Quantity += food.Quantity.Value; 
        }
        else
        {
          // A null result leaves the food out of the transfer list.
          item = ItemFromAdjustmentFood(food, null);
          if (item != null)
          {
            foodToTransfer.Add(item);
          }
        }

        // Keeps each item once, so its purchases are subtracted only once even when several
        // adjustments touch it.
        if (item != null && !processedFood.Contains(item))
        {
          processedFood.Add(item);
        }
      }

      if (adjustmentsOnly)
      {
        foreach (var issueItem in processedFood)
        {
          // An item at 5 with 3 units purchased and 1 returned ends at 3.
          issueItem.Quantity -= FindARFPurchaseForTransfer(issueItem, hotCard);
        }
      }
    }

    /// <summary>
    /// Returns the units of the item's category and subcategory bought after the cutoff and within
    /// the period, minus formula returned on the same cards. Without a hot card, every hot or
    /// active family card is searched from the minimum date.
    /// </summary>
    private decimal FindARFPurchaseForTransfer(IssuanceItem item, cEBTCard hotCard = null)
    {
      DateTime firstDate = item.PeriodDates.FirstDate;
      DateTime lastDate = item.PeriodDates.LastDate;
      decimal purchaseOverflow = 0;
      DateTimeOffset? lastHotCardDt;
      List<cEBTCard> cardsUsed;
      if (hotCard == null)
      {
        lastHotCardDt = DateTimeOffset.MinValue;
        cardsUsed = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => card.IsAHotCard || card.IsAnActiveCard).ToList();
      }
      else
      {
        lastHotCardDt =
          (from issue in hotCard.cEBTIssuanceList.Cast<cEBTIssuance>()
           from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
           where food.FirstUseDtAsSaved.Date == firstDate.Date
                 && food.LastUseDtAsSaved.Date == lastDate.Date
           orderby issue.IssueDt descending
           select issue.IssueDt).FirstOrDefault();
        cardsUsed = new List<cEBTCard>() {hotCard};
      }
      if (lastHotCardDt != null)
      {
        decimal usedARFInPrevCards = 0;
        foreach (var card in cardsUsed)
        {
          // Purchases are compared with the cutoff by their stored local transaction time, and
          // with the period by their saved date.
          purchaseOverflow += (from purchase in card.cARFD4List.Cast<cARFD4>()
                               from food in purchase.cARFE2List.Cast<cARFE2>()
                               where (purchase.LocalTxnDtTime > lastHotCardDt.Value
                                      && purchase.LocalTxnDtTimeAsSaved.Date >= firstDate.Date
                                      && purchase.LocalTxnDtTimeAsSaved.Date <= lastDate.Date)
                                     && food.CategoryNr == item.Category
                                     && food.SubCategoryNr == item.SubCategory
                               select
                                  food).ToList().Sum(purchasedFood => purchasedFood.PurchasedUnits);
          usedARFInPrevCards += FindReturnedFormulaForTransfer(item, card);
        }
        // The purchase total, before returns are taken off, is added to the distribution service's
        // purchased quantity for the item.
        if (purchaseOverflow > 0)
        {
          decimal distAmount = DistService.GetPurchasedFoodQuantity(item);
          distAmount += purchaseOverflow;
          DistService.UpdatePurchasedFood(item, distAmount);
        }
        // The result is negative when returns exceed purchases.
        purchaseOverflow -= usedARFInPrevCards;
      }
      return purchaseOverflow;
    }
  }
}
