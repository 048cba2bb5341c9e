/*
 * Keeps the current income family's purchased food for the current issuance period as a cached
 * list of IssuanceItem, built from the family's undistributed food records whose saved first-use
 * day matches CurrentPeriodIssuanceDate. Callers read and change pending quantities through
 * GetPurchasedFoodQuantity, UpdatePurchasedFood and RemoveAllPurchasedFood, which change
 * NewQuantity or append items to that cache. SavePurchasedFood then copies each cached item onto a
 * matching undistributed food record, creating one when needed. ClearPurchasedFood drops the cache
 * so the next read rebuilds it from the records. Helpers also total adjustment and
 * returned-formula quantities for one item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;


namespace TALMEBEX.EBTServices
{
    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
    {
        #region Public Methods

        /// <summary>
        /// Sums Quantity over adjustment food lines on cards that are active or hot, taken from
        /// saved (not new) transactions whose trimmed type code is MAN or B2I and dated strictly
        /// after startDateTime. A line counts only if both saved use dates exist and match the
        /// item's period by calendar day, its container matches and it has a quantity; with no
        /// match the sum is 0.
        /// </summary>
        private decimal FindABCQuantityForIssuance(DateTime startDateTime, IssuanceItem item)
        {
            // Both bounds are cut to the day so a time-of-day part on either side cannot break the
            // equality tests below.
            DateTime firstDate = item.PeriodDates.FirstDate.Date;
            DateTime lastDate = item.PeriodDates.LastDate.Date;
            return (from desc in (from c in (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                                             where card.IsAnActiveCard || card.IsAHotCard
                                             from tran in card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                                             select new { card, tran })
                               where (!c.tran.isNew) &&
                                                 (c.tran.TransTypeCd.Trim() == "MAN" || c.tran.TransTypeCd.Trim() == "B2I")
                                                    &&
                                                 c.tran.TransactionDt > startDateTime
                               from f in c.tran.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                               select new { c, food = f })
                   where (desc.food.FirstUseDtAsSaved.HasValue) &&
                         (desc.food.LastUseDtAsSaved.HasValue) &&
                         (desc.food.FirstUseDtAsSaved.Value.Date == firstDate) &&
                         (desc.food.LastUseDtAsSaved.Value.Date == lastDate) &&
                         (desc.food.PCon_ID == item.ContainerID) &&
                         (desc.food.Quantity.HasValue)
                   select desc.food.Quantity.Value).Sum();
        }

        /// <summary>
        /// Reads Quantity of the cached purchase, where GetPurchasedFoodQuantity reads NewQuantity;
        /// returns 0 when the item has no cached purchase.
        /// </summary>
        private decimal FindPurchaseQuantityPrevious(IssuanceItem item)
        {
            decimal quantity = 0;
            IssuanceItem purchase = GetPurchasedFood(item);
            if (purchase != null)
            {
                quantity = purchase.Quantity;
            }
            return quantity;
        }

        /// <summary>
        /// By default only returns made on or after the last issuance's IssueDt count, and with no
        /// previous issuance the result is 0. With totalQuantity the lower bound stays
        /// DateTime.MinValue, so every matching return counts.
        /// </summary>
        private decimal FindReturnedFormulaQuantity(IssuanceItem item, bool totalQuantity = false)
        {
            decimal returnedFormula = 0;
            DateTime currentDate = item.PeriodDates.FirstDate;
            Guid itemContainerID = item.ContainerID;
            DateTime earliestIssueDt = DateTime.MinValue;
            bool proceed = true;
            if (!totalQuantity)
            {
                cEBTIssuance prevIssuance = FindLastEBTIssuance(currentDate, false, false);
                if (prevIssuance != null)
                {
                    earliestIssueDt = prevIssuance.IssueDt.DateTime;
                }
                else
                {
                    proceed = false;
                }
            }
            if (proceed)
            {
                // Only participants whose current income family is this family contribute; each
                // return must match the container and the item's first day by calendar date.
                returnedFormula = (from part in CurrentBenefitFamily.CurrentParticipants.Cast<cParticipant>()
                                   where (part.CurrentParticipantIncFamily != null) &&
                                         (part.CurrentParticipantIncFamily.IncF_ID == CurrentIncomeFamily.ID)
                                   from retForm in part.cReturnedFormulaList.Cast<cReturnedFormula>()
                                   select new { part, retForm })
                                    .Where(c => (c.retForm.PCon_ID == itemContainerID) &&
                                                (currentDate.Date == c.retForm.FirstUseDtToUse.Date) &&
                                                (c.retForm.ReturnDt.DateTime >= earliestIssueDt)
                                          ).Select(c => c.retForm)
                                    .Select(rf => (decimal)rf.Quantity).Sum();
            }
            return returnedFormula;
        }

        private void PrintItems(string title, bool showIssuances = false)
        {
        }
        /// <summary>
        /// Built on first read and reused until ClearPurchasedFood resets it, so later edits to the
        /// records are not seen before then. Loaded items get IsNew false since they come from
        /// stored records; null results from ItemFromUndistributedFood are skipped.
        /// </summary>
        private List<IssuanceItem> PurchasedFood
        {
            get
            {
                if (_purchasedFood == null)
                {
                    //initialize
                    DateTime currentDate = CurrentPeriodIssuanceDate;
                    _purchasedFood = new List<IssuanceItem>();
                    foreach (cEBTUndistributedFood food in CurrentIncomeFamily.cEBTUndistributedFoodList.Cast<cEBTUndistributedFood>().Where(food => food.FirstUseDtAsSaved.Date == currentDate).ToList())
                    {
                        IssuanceItem newItem = ItemFromUndistributedFood(food, null, food.Quantity);
                        if (newItem != null)
                        {
                            newItem.IsNew = false;
                            _purchasedFood.Add(newItem);
                        }
                    }
                }
                return _purchasedFood;
            }
        }
        /// <summary>
        /// Resets the purchase cache and the purchase info list together.
        /// </summary>
        private void ClearAllPurchases()
        {
            ClearPurchasedFood();
            _purchaseInfos = null;
        }
        public void ClearPurchasedFood()
        {
            _purchasedFood = null;
        }
        /// <summary>
        /// EqualsDates decides the match; with several matching items, List.Find returns the first.
        /// </summary>
        private IssuanceItem GetPurchasedFood(IssuanceItem compItem)
        {
            return PurchasedFood.Find(ii => ii.EqualsDates(compItem));
        }
        /// <summary>
        /// Returns the pending NewQuantity, or 0 when no cached item matches.
        /// </summary>
        public decimal GetPurchasedFoodQuantity(IssuanceItem compItem)
        {
            decimal quantity = 0;
            IssuanceItem item = GetPurchasedFood(compItem);
            if (item != null)
            {
                quantity = item.NewQuantity;
            }
            return quantity;
        }
        /// <summary>
        /// Reads the stored records directly, not the cache, taking the first record with the same
        /// container and current period day; 0 when none.
        /// </summary>
        public decimal GetReturnedFoodQuantity(IssuanceItem compItem)
        {
            decimal quantity = 0;
            DateTime currentDate = CurrentPeriodIssuanceDate;
            cEBTUndistributedFood food = CurrentIncomeFamily.cEBTUndistributedFoodList.Cast<cEBTUndistributedFood>().Where(undFood => undFood.FirstUseDtAsSaved.Date == currentDate && undFood.PCon_ID == compItem.ContainerID).FirstOrDefault();
            if (food != null)
            {
                quantity = food.ReturnedQty;
            }
            return quantity;
        }
        /// <summary>
        /// A null quantity falls back to compItem.Quantity. With no cached item, one is added for a
        /// positive quantity, or for zero only when GetPurchaseInfo reports any purchases;
        /// otherwise nothing is added. An existing item's NewQuantity is overwritten, zero
        /// included.
        /// </summary>
        public void UpdatePurchasedFood(IssuanceItem compItem, decimal? newPurchasedQuantity = null)
        {
            if (newPurchasedQuantity is null)
            {
                newPurchasedQuantity = compItem.Quantity;
            }
            IssuanceItem item = GetPurchasedFood(compItem);
            bool addItem = false;
            //if item was not requested and there is no purchase -- then need to add a new item if the new purchase quantity
            if (item == null)
            {
                if (newPurchasedQuantity > 0) addItem = true;
                else
                {
                    PurchaseInfo pInfo = GetPurchaseInfo(compItem);
                    if (pInfo != null && pInfo.HasAnyPurchases) addItem = true;
                }
            }
            if (addItem)
            {
                item = new IssuanceItem(compItem, newPurchasedQuantity);
                item.IsNew = true;
                PurchasedFood.Add(item);
            }
            else if (item != null)
            {
                item.NewQuantity = newPurchasedQuantity.Value;
            }
        }

        /// <summary>
        /// Items stay in the cache with zero quantity, so a later SavePurchasedFood writes zero
        /// onto their records rather than leaving them untouched.
        /// </summary>
        public void RemoveAllPurchasedFood()
        {
            foreach (IssuanceItem item in PurchasedFood)
            {
                item.NewQuantity = 0;
            }
        }
        /// <summary>
        /// Each cached item is matched to a record by container and first-use day. A matching
        /// record always has Quantity overwritten and counts as changed, even when the value is the
        /// same. A missing record is created under the same positive-or-has-purchases rule as
        /// UpdatePurchasedFood. Returns true when any record was set or added.
        /// </summary>
        public bool SavePurchasedFood()
        {
            bool changed = false;
            foreach (IssuanceItem item in PurchasedFood)
            {
                cEBTUndistributedFood foodToUpdate = CurrentIncomeFamily.cEBTUndistributedFoodList.Cast<cEBTUndistributedFood>().Where(purFood => purFood.PCon_ID == item.ContainerID && purFood.FirstUseDtAsSaved.Date == item.PeriodDates.FirstDate.Date).FirstOrDefault();
                if (foodToUpdate != null)
                {
                    foodToUpdate.Quantity = item.NewQuantity;
                    changed = true;
                }
                else
                {
                    bool addItem = false;
                    if (item.NewQuantity > 0 ) addItem = true;
                    else 
                    {
                        PurchaseInfo pInfo = GetPurchaseInfo(item);
                        if (pInfo != null && pInfo.HasAnyPurchases) addItem = true;
                    }
                    if (addItem)
                    {
                        foodToUpdate = new cEBTUndistributedFood();
                        // The new record gets a fresh Guid, and all three first-use fields come
                        // from the period's first date, so the day lookups above can find it on
                        // the next save or reload.
                        foodToUpdate.ID = System.Guid.NewGuid();
                        foodToUpdate.PCon_ID = item.ContainerID;
                        foodToUpdate.FirstUseDt = item.PeriodDates.FirstDate; //DateTime
                        foodToUpdate.FirstUseDtAsSaved = foodToUpdate.FirstUseDt;
                        foodToUpdate.FirstUseDtDate = foodToUpdate.FirstUseDt.Date;
                        foodToUpdate.IncF_ID = CurrentIncomeFamily.ID;
                        foodToUpdate.Quantity = item.NewQuantity;
                        CurrentIncomeFamily.cEBTUndistributedFoodList.Add(foodToUpdate);
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Starts as an empty list; ClearAllPurchases sets it to null.
        /// </summary>
        private List<PurchaseInfo> _purchaseInfos = new List<PurchaseInfo>();
        #endregion Public Methods
    }
}
