/*
 * Gathers manual card corrections recorded as adjustment food rows on EBT cards and turns them
 * into issuance items for one benefit period. FindAllABCCBCItems does the search and relies on
 * ItemFromAdjustmentFood to map each row to product, container and category data. Callers then
 * either merge those items into a period's list or total the corrected quantity for one item.
 */
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal {
	public partial class FoodBenefitsIssuanceBase {

        /// <summary>
        /// Returns one item per matching adjustment food row whose first use date has the same
        /// calendar date as firstDate; rows that cannot be mapped to a product are dropped.
        /// </summary>
        protected List<IssuanceItem> FindAllABCCBCItems(DateTime firstDate, bool checkAllCorrections = false) { 
            DateTimeOffset lastIssueDate = DateTimeOffset.MinValue;

            // Only the current active card is searched when firstDate is the current period, a
            // transfer starts on that date and the transfer window is still open; otherwise every
            // card of the income family is searched.
            var cards = (CurrentActiveCard != null && firstDate.Date == this.CurrentPeriodIssuanceDate.Date
                    && GetAllTransferDates(null).Exists(id => id.FirstDate.Date == firstDate.Date)
                    && !TransferTimeUp(firstDate))
                            ? new List<cEBTCard> { CurrentActiveCard }
                            : CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().ToList();

			// Only hot or active cards count, and only MAN transactions, plus B2I when
			// checkAllCorrections is set, with codes compared after trimming.
			return 
				(from c in cards
				 where c.IsAHotCard || c.IsAnActiveCard
				 from adj in c.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
				 where checkAllCorrections ? (adj.TransTypeCd.Trim() == "MAN" || adj.TransTypeCd.Trim() == "B2I") : adj.TransTypeCd.Trim() == "MAN"
                 where adj.TransactionDt >= lastIssueDate
				 from food in adj.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
				 where food.FirstUseDtAsSaved !=null && food.LastUseDtAsSaved != null
				 where food.FirstUseDtAsSaved.Value.Date == firstDate.Date
				 select  ItemFromAdjustmentFood(food))
					.Where(item => item != null).ToList();
		}

        /// <summary>
        /// Changes itemsForDate in place, so corrections are counted once per call; here the
        /// default excludes B2I transactions.
        /// </summary>
        protected void UpdateABCCBCItemsToItems(DateTime firstDate, List<IssuanceItem> itemsForDate, bool checkAllCorrections = false) {
            foreach (IssuanceItem abcFood in FindAllABCCBCItems(firstDate, checkAllCorrections)) {
                // A correction for an item already listed with the same dates adds to its
                // quantity, so 4 plus a correction of 2 gives 6, instead of a second entry.
                var existingItem = itemsForDate.Find(ii => ii.EqualsDates(abcFood));
                 if (existingItem != null) {
                    existingItem.Quantity += abcFood.Quantity;
                }
                else {
                    itemsForDate.Add(abcFood);
                }
            }
        }

        /// <summary>
        /// Unlike the merge above, this defaults to including B2I transactions; corrections of 2
        /// and 3 for the item give 5.
        /// </summary>
        protected decimal FindCardCorrectionQuantity(IssuanceItem itemToCheck, bool checkAllCorrections = true) {
            DateTime firstDate = itemToCheck.PeriodDates.FirstDate; 
            return FindAllABCCBCItems(firstDate, checkAllCorrections)
                .Where(ii => ii.Equals(itemToCheck))
                .Sum(ii => ii.Quantity);
        }

        /// <summary>
        /// Returns null when the row has no container ID or no container, product and food category
        /// chain matches it.
        /// </summary>
        protected IssuanceItem ItemFromAdjustmentFood(cEBTAdjustmentFood food, IssuanceDates periodDates = null) {
            IssuanceItem item = null;
            var productDetails = (from foodCat in this.AllFoodCategories.Cast<cFoodCategoryReadOnly>()
                                  from cont in this.AllProductContainers.Cast<cProdContainerReadOnly>()
                                  where food.PCon_ID != null && cont.ID == food.PCon_ID
                                  from prod in this.AllProducts.Cast<cProductReadOnly>()
                                  where prod.ID == cont.Prod_ID && foodCat.ID == prod.FC_ID
                                  select new Tuple<cProdContainerReadOnly, cProductReadOnly, cFoodCategoryReadOnly>(cont,prod,foodCat)).FirstOrDefault();

            if (productDetails != null) { 
                string provisionId = productDetails.Item1.FIDc;
                string itemDescription = this.GetContainerSizeDescription(productDetails.Item1.ID, false);
                string ebtCategory = productDetails.Item2.DecimalBasedIssuanceCd;
                byte categoryNo = productDetails.Item3.CategoryNr;
                short subCategoryNo = productDetails.Item2.SubCategoryNr;
                // Given period dates win; else the row's saved use dates, else the current
                // issuance period.
                if (periodDates == null) 
                    if (food.FirstUseDtAsSaved.HasValue && food.LastUseDtAsSaved.HasValue) periodDates = new IssuanceDates(food.FirstUseDtAsSaved.Value.Date, food.LastUseDtAsSaved.Value.Date, "", null);
                    else periodDates = new IssuanceDates(this.CurrentPeriodIssuanceDate, "");

                item = new IssuanceItem(categoryNo, subCategoryNo, periodDates, food.PCon_ID.Value, provisionId, itemDescription, ebtCategory);
                // A missing quantity counts as zero.
                item.Quantity = food.Quantity ?? 0;
            }
            return item;
        }
    }
}
