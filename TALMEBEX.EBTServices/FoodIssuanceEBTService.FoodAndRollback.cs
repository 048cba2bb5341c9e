/*
 * Builds the child rows of EBT records: unique-use and food rows for an issuance, food rows for an
 * adjustment transaction, and the prior balance that some adjustments are measured against. It can
 * also roll back issuances and card transactions. Items arrive grouped by period in dictionaries
 * keyed by IssuanceDates. AddFoodToEBTIssuance merges items into one food row per container and
 * first-use date. AddFoodToEBTAdjustment writes rows through CreateAdjustmentFood and, for the
 * CRDB type, diffs against GetPreviousEBTIssuanceBalanceByDate. Rollback moves records from each
 * live list to the matching deleted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.CodeController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices
{
 
  public partial class FoodIssuanceEBTService : FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
  {
    /// <summary>
    /// Adds one unique-issuance row, linked through EBTI_ID, that carries only the period's first
    /// date, stored as the full value, the as-saved copy and the date-only part.
    /// </summary>
    private void AddUniqueToEBTIssuance(cEBTIssuance issuanceRecord, IssuanceDates periodDates)
    {
      cEBTUniqueIssuance uniqueIssuanceRecord = new cEBTUniqueIssuance();
      uniqueIssuanceRecord.ID = Guid.NewGuid();
      uniqueIssuanceRecord.EBTI_ID = issuanceRecord.ID;
      uniqueIssuanceRecord.FirstUseDt = periodDates.FirstDate;
      uniqueIssuanceRecord.FirstUseDtAsSaved = periodDates.FirstDate;
      uniqueIssuanceRecord.FirstUseDtDate = periodDates.FirstDate.Date;
      issuanceRecord.cEBTUniqueIssuanceList.Add(uniqueIssuanceRecord);
    }

    private void AddFoodToEBTIssuance(cEBTIssuance issuanceRecord, IssuanceDates periodDates, Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemsToUse)
    {
      // A period with no entry in itemsToUse adds nothing and raises no error.
      if (itemsToUse.ContainsKey(periodDates))
      {
        foreach (IssuanceItem issueItem in itemsToUse[periodDates])
        {
          // Every item is taken for issue types other than REIS; for REIS only items that
          // DistService.IsItemInIssuance accepts are taken.
          if (issuanceRecord.EBTIssueTypeCd != "REIS" ||
            (issuanceRecord.EBTIssueTypeCd == "REIS" && DistService.IsItemInIssuance(issueItem)))
          {
            // Rows match on container and on the date part of the first-use date. Two items of 2
            // and 3 for the same container in one period therefore give one row of 5, keeping the
            // last date and direct-ship flag of the first item.
            cEBTIssuedFood foodRecord = issuanceRecord.cEBTIssuedFoodList.Find(ff => ff.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date && ff.PCon_ID == issueItem.ContainerID);

            // Add to existing foodRecord quantity or create a new foodRecord.
            if (foodRecord != null)
              foodRecord.Quantity += issueItem.Quantity;
            else
            {
              foodRecord = new cEBTIssuedFood();
              foodRecord.ID = Guid.NewGuid();
              foodRecord.EBTI_ID = issuanceRecord.ID;
              foodRecord.FirstUseDt = periodDates.FirstDate;
              foodRecord.FirstUseDtAsSaved = periodDates.FirstDate;
              foodRecord.FirstUseDtDate = periodDates.FirstDate.Date;
              foodRecord.LastUseDt = periodDates.LastDate;
              foodRecord.LastUseDtAsSaved = periodDates.LastDate;
              foodRecord.LastUseDtDate = periodDates.LastDate.Date;
              foodRecord.Quantity = issueItem.Quantity;
              foodRecord.PCon_ID = issueItem.ContainerID;
              foodRecord.DirectShipIn = issueItem.DirectShipInd;
              issuanceRecord.cEBTIssuedFoodList.Add(foodRecord);
            }
          }
        }
      }
    }

    private void AddFoodToEBTAdjustment(cEBTAdjustmentTransaction adjust, IssuanceDates periodDates, Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemsToUse)
    {
      // The indexer throws if the period is not a key, so callers must pass a period present in
      // itemsToUse.
      ClientList<IssuanceItem> items = itemsToUse[periodDates];
      if (adjust.TransTypeCd == "CRDB")
      {
        // For CRDB each container's change is new quantity minus previous balance plus
        // DistService's net new purchases. Balance 4, new 1, purchases 0 gives -3; a container
        // that is only in the new list, with 2, gives +2.
        List<IssuanceItem> lastBalance = GetPreviousEBTIssuanceBalanceByDate(periodDates);
        List<IssuanceItem> allItems = new List<IssuanceItem>();
        allItems.AddRange(lastBalance);
        // The union keeps containers that appear only in the balance, so dropped items still get a
        // negative row.
        allItems.AddRange(items.FindAll(item => !lastBalance.Exists(bal => bal.Equals(item))));

        foreach (IssuanceItem item in allItems)
        {
          decimal balance = 0M;
          decimal itemQuantity = 0M;
          IssuanceItem balanceItem = lastBalance.Find(balItem => balItem.Equals(item));
          if (balanceItem != null)
            balance = balanceItem.Quantity;

          IssuanceItem issueItem = items.Find(ii => ii.Equals(item));
          if (issueItem != null)
            itemQuantity = issueItem.Quantity;

          decimal quantity = itemQuantity - balance;
          // The new item is preferred, so its container and period dates go on the row; the
          // balance item is used when no new item exists.
          IssuanceItem baseItem = issueItem ?? balanceItem;
          quantity += DistService.GetNetNewPurchases(baseItem);
        
          // A net change of zero writes no row.
          if (quantity != 0)
            CreateAdjustmentFood(quantity, adjust, baseItem);
        }
      }
      else
      {
        // Use items and the newQuantity
        foreach (IssuanceItem item in items.FindAll(ii => ii.Quantity != ii.NewQuantity))
        {
          // Other types adjust each changed item by NewQuantity minus Quantity, so 5 changed to 3
          // gives -2.
          decimal adjustQuantity = item.NewQuantity - item.Quantity;
          if (adjustQuantity != 0)
            CreateAdjustmentFood(adjustQuantity, adjust, item);
        }
      }
    }

    /// <summary>
    /// Prod_ID is found through the container's Prod_ID in AllProducts and stays unset if either
    /// lookup fails. Dates come from baseItem.PeriodDates, not from the caller's period.
    /// </summary>
    private void CreateAdjustmentFood(decimal quantity, cEBTAdjustmentTransaction adjust, IssuanceItem baseItem)
    {
      cEBTAdjustmentFood foodRecord = new cEBTAdjustmentFood();
      foodRecord.ID = Guid.NewGuid();
      foodRecord.EBTA_ID = adjust.ID;
      foodRecord.PCon_ID = baseItem.ContainerID;
      cProdContainerReadOnly cont = AllProductContainers.Find(pc => pc.ID == baseItem.ContainerID);
      if (cont != null)
      {
        cProductReadOnly prod = AllProducts.Find(pr => pr.ID == cont.Prod_ID);
        if (prod != null)
          foodRecord.Prod_ID = prod.ID;
      }
      foodRecord.Quantity = quantity;
      foodRecord.FirstUseDt = baseItem.PeriodDates.FirstDate;
      foodRecord.FirstUseDtAsSaved = baseItem.PeriodDates.FirstDate;
      foodRecord.FirstUseDtDate = baseItem.PeriodDates.FirstDate.Date;
      foodRecord.LastUseDt = baseItem.PeriodDates.LastDate;
      foodRecord.LastUseDtAsSaved = baseItem.PeriodDates.LastDate;
      foodRecord.LastUseDtDate = baseItem.PeriodDates.LastDate.Date;
      adjust.cEBTAdjustmentFoodList.Add(foodRecord);
    }

    private List<IssuanceItem> GetPreviousEBTIssuanceBalanceByDate(IssuanceDates periodDates)
    {
      List<IssuanceItem> items = new List<IssuanceItem>();
      // With no earlier issuance the list comes back empty, so a CRDB adjustment then treats every
      // container as having a zero balance.
      cEBTIssuance lastIssue = FindLastEBTIssuance(periodDates.FirstDate, true, false);
      if (lastIssue != null)
      {
          // Only rows whose saved first and last dates both match the period, compared by date
          // part, count; rows for the same container are summed.
          foreach (cEBTIssuedFood food in lastIssue.cEBTIssuedFoodList.FindAll(food =>
              food.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date
              && food.LastUseDtAsSaved.Date == periodDates.LastDate.Date))
          {
            IssuanceItem item = items.Find(ii => ii.ContainerID == food.PCon_ID);
            if (item != null)
              item.Quantity += food.Quantity;
            else
            {
              // Rows that ItemFromIssuedFood cannot turn into an item are skipped.
              item = ItemFromIssuedFood(food, null);
              if (item != null)
                items.Add(item);
            }
          }
        
        // Any associated adjustments must be added also to get the correct balance.
        //   (Especially overadjustment adjustments)
        List<cEBTAdjustmentFood> manualAdjustmentFoods = (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                                                where card.IsAHotCard || card.IsAnActiveCard
                                                from adjust in card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                                                where adjust.TransTypeCd.Trim() == "MAN"
                                                   && adjust.TransactionDt >= lastIssue.IssueDt
                                                from food in adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                                                where food.FirstUseDtAsSaved.HasValue && food.LastUseDtAsSaved.HasValue
                                                   && food.FirstUseDtAsSaved.Value.Date == periodDates.FirstDate.Date
                                                   && food.LastUseDtAsSaved.Value.Date == periodDates.LastDate.Date
                                                orderby adjust.TransactionDt
                                                select food).ToList();
        // Manual adjustments are taken from hot or active cards, with type MAN after trimming,
        // dated no earlier than the last issuance, and for the same period. They are applied in
        // transaction order. A container missing from the balance becomes a new item.
        if (manualAdjustmentFoods.Count > 0)
          foreach (cEBTAdjustmentFood food in manualAdjustmentFoods)
          {
            IssuanceItem item = items.Find(ii => ii.ContainerID == food.PCon_ID);
            if (item != null && food.Quantity.HasValue)
              item.Quantity += food.Quantity.Value;
            else
            {
              item = ItemFromAdjustmentFood(food, null);
              if (item != null)
                items.Add(item);
            }
          }

        // Limit all negative quantities in the current Balance to 0
        items.ForEach(item =>
        {
          // A balance of 2 with a manual adjustment of -5 gives -3, which is stored as 0.
          if (item.Quantity < 0)
            item.Quantity = 0;
        });
      }
    
      return items;
    }

    /// <summary>
    /// Stamps every period key in both the issue and transfer dictionaries with the current
    /// issuance time, changing the key objects in place.
    /// </summary>
    private void UpdateIssueItemDt()
    {
      foreach (IssuanceDates periodDates in CardService.ItemsToIssue.Keys)
      {
        periodDates.IssueDt = CurrentIssuanceDateTime.DateTime;
      }

      foreach (IssuanceDates periodDates in CardService.ItemsToTransfer.Keys)
      {
        periodDates.IssueDt = CurrentIssuanceDateTime.DateTime;
      }
    }

    /// <summary>
    /// Returns false if any step throws. Records already moved before the exception stay in their
    /// deleted lists and are not restored.
    /// </summary>
    private bool RollbackAllIssuances()
    {
        bool success = true;
        try
        {
            foreach (var participantIssuance in DistService.AllIssuances)
            {
                if (participantIssuance != null)
                {
                    // Issuances with no participant reference are left where they are.
                    cParticipant p = participantIssuance.ParticipantReference;
                    if (p != null)
                    {
                        p.cParticipantEBTIssuanceList.Remove(participantIssuance);
                        p.cParticipantEBTIssuanceDeletedList.Add(participantIssuance);
                    }
                }
            }

            // Only the most recent active card is rolled back: issuances whose saved issue time is
            // at or after the rollback time.
            foreach (cEBTIssuance issue in MostRecentActiveCard.cEBTIssuanceList.FindAll(ebti => ebti.IssueDtAsSaved >= CurrentRollbackDateTime))
            {
                MostRecentActiveCard.cEBTIssuanceList.Remove(issue);
                MostRecentActiveCard.cEBTIssuanceDeletedList.Add(issue);
            }

            // Adjustments with no saved transaction time are always kept.
            foreach (cEBTAdjustmentTransaction adjustment in MostRecentActiveCard.cEBTAdjustmentTransactionList.FindAll(ebta => ebta.TransactionDtAsSaved.HasValue && ebta.TransactionDtAsSaved.Value.DateTime >= CurrentRollbackDateTime))
            {
                MostRecentActiveCard.cEBTAdjustmentTransactionList.Remove(adjustment);
                MostRecentActiveCard.cEBTAdjustmentTransactionDeletedList.Add(adjustment);
            }

        }
        catch
        {
            success = false;
        }

        return success;
    }
  }
}
