/*
 * Builds food bundles that pair the food quantities in each participant issuance with the food
 * rule that best fits them, then derives the items to issue for each issuance period and shares
 * them with the card service. It also tracks issuances the user adds or removes in two lists,
 * moving an issuance from one list to the other and refreshing food items when it enters or leaves
 * the new list. Most derived data is built lazily on first read and cached in fields. Reset clears
 * those caches and BenefitFamilyChanged remaps the ones already built, so the next reads reflect
 * current data. Purchase figures for an item come from a cached purchase info list, with zero
 * where no info exists.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;

using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;

#endregion Using Statements

namespace TALMEBEX.EBTServices
{
   public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
   {
      #region Private Members

      /// <summary>
      /// Cleared by Reset along with the other cached values.
      /// </summary>
      List<IssuanceItem> _purchasedFood;
      /// <summary>
      /// Cache filled by CurrentBundlesForIssuance; null means not built yet, and
      /// BenefitFamilyChanged only remaps it once it exists.
      /// </summary>
      private ClientList<FoodBundle> _currentBundles;
      /// <summary>
      /// Created on demand by DeletedIssuances; AddToNewIssuances and AddToDeletedIssuances keep an
      /// issuance in at most one of this list and the new list.
      /// </summary>
      private ClientList<cParticipantEBTIssuance> _deletedIssuances;
      private ClientList<cParticipantEBTIssuance> _newIssuances;
      /// <summary>
      /// Null until the ItemsToIssue getter computes it, which is what HasItemsToIssue tests.
      /// </summary>
      private Dictionary<IssuanceDates, ClientList<IssuanceItem>> _itemsToIssue;
      /// <summary>
      /// Derived from the items to issue, so the ItemsToIssue getter sets it back to null whenever
      /// it rebuilds them.
      /// </summary>
      private Dictionary<IssuanceDates, ClientList<EUBalanceToIssueItem>> _eUBalanceToIssueItems;
      private ICardEBTService _cardService;

      #endregion Private Members

      #region Dependency Injection

      /// <summary>
      /// Reset is called on the injected card service as soon as it is assigned.
      /// </summary>
      [ServiceDependency]
      public ICardEBTService SetCardService { set { _cardService = value; _cardService.Reset(); } }

      #endregion Dependency Injection

      #region Events

      /// <summary>
      /// Published at global scope through the CompositeUI event broker, so subscribers anywhere in
      /// the application can receive it.
      /// </summary>
      [EventPublication("IssuanceChanged", PublicationScope.Global)]
      public event EventHandler<EventArgs<cParticipantEBTIssuance, bool>> OnIssuanceChanged;

      #endregion Events

      #region Private Properties

      private bool HasItemsToIssue { get { return _itemsToIssue != null; } }

      private ClientList<FoodBundle> CurrentBundlesForIssuance
      {
         get
         {
            // Built in three steps: choose the issuances, build a bundle per food item in them,
            // then add the WFL variants of the bundle details; the result stays cached until
            // Reset.
            if (_currentBundles == null)
            {
               ClientList<cParticipantEBTIssuance> issuancesToUse = GetBenefitsToIssue();
               _currentBundles = GetFoodBundles(issuancesToUse);
               UpdateBundlesWithWFL(_currentBundles);
            }

            return _currentBundles;
         }
      }

      private List<PurchaseInfo> CurrentPurchaseInfoList
      {
         get
         {
            // Computed once and reused until Reset sets the field back to null.
            if (_purchaseInfos == null)
            {
               _purchaseInfos = GetItemsWithPurchases();
            }

            return _purchaseInfos;
         }
      }

      #endregion Private Properties

      #region Public Properties

      public bool AllowDirectShip
      {
         get
         {
            return SysParams.CanDirectShip;
         }
      }

      /// <summary>
      /// Undoes purchases in two passes: records flagged as new are dropped outright, then each
      /// purchased item's matching record is either moved to the deleted list, if the item is new,
      /// or has its quantity restored from the item.
      /// </summary>
      public void RollbackPurchasedFood()
      {
         //New food are not persisted so simply remove it from the lists
         CurrentIncomeFamily.cEBTUndistributedFoodList.RemoveAll(
            (cEBTUndistributedFood und) => und.isNew);

         foreach (IssuanceItem item in PurchasedFood)
         {
            // A record matches on container ID and the date part of its saved first-use date; if
            // several match, the first is taken, and an item with no match is skipped.
            cEBTUndistributedFood undFood = CurrentIncomeFamily.cEBTUndistributedFoodList.Cast<cEBTUndistributedFood>().Where(
               (cEBTUndistributedFood und) => und.PCon_ID == item.ContainerID && und.FirstUseDtAsSaved.Date == item.PeriodDates.FirstDate.Date).FirstOrDefault();

            if (undFood != null)
            {
               if (item.IsNew)
               {
                  CurrentIncomeFamily.cEBTUndistributedFoodList.Remove(undFood);
                  CurrentIncomeFamily.cEBTUndistributedFoodDeletedList.Add(undFood);
               }
               else
               {
                  undFood.Quantity = item.Quantity;
               }
            }
         }
      }

      /// <summary>
      /// Reading this creates the new-issuance list if it does not exist yet.
      /// </summary>
      public bool HasNewIssuances
      {
         get
         {
            return NewIssuances.Count > 0;
         }
      }

      /// <summary>
      /// Returns a fresh list on each call, new issuances first and then deleted ones; adding to or
      /// removing from it leaves the two underlying lists unchanged.
      /// </summary>
      public ClientList<cParticipantEBTIssuance> AllIssuances
      {
         get
         {
            ClientList<cParticipantEBTIssuance> list = new ClientList<cParticipantEBTIssuance>();
            list.AddRange(NewIssuances);
            list.AddRange(DeletedIssuances);

            return list;
         }
      }

      public Dictionary<IssuanceDates, ClientList<EUBalanceToIssueItem>> EUBalanceToIssueItems
      {
         get
         {
            // Computes the dictionary on first read and stores it; a null field triggers a
            // rebuild.
            return _eUBalanceToIssueItems ?? (_eUBalanceToIssueItems = CreateBalanceToIssueDictionary());
         }
      }

      #endregion Public Properties

      #region Public Functions

      /// <summary>
      /// The base class runs first, then only the caches that already exist are remapped; caches
      /// that are still null are built later from the changed family.
      /// </summary>
      public override void BenefitFamilyChanged()
      {
         base.BenefitFamilyChanged();
         if (_currentBundles != null)
         {
            UpdateBundleReferences();
         }

         if (_newIssuances != null)
         {
            _newIssuances = UpdateIssuanceList(_newIssuances);
         }

         if (_deletedIssuances != null)
         {
            _deletedIssuances = UpdateIssuanceList(_deletedIssuances);
         }
      }

      /// <summary>
      /// Public entry that runs the same remapping as BenefitFamilyChanged.
      /// </summary>
      public void UpdateBenefitFamily()
      {
         BenefitFamilyChanged();
      }

      /// <summary>
      /// An item counts as in the issuance when its new quantity is positive; otherwise it counts
      /// only if some bundle's item has equal dates. For example, NewQuantity 0 with no matching
      /// bundle gives false. Reaching the bundle check builds the bundle cache if needed.
      /// </summary>
      public bool IsItemInIssuance(IssuanceItem item)
      {
         bool retVal = item.NewQuantity > 0;
         if (!retVal)
         {
            retVal = CurrentBundlesForIssuance.Cast<FoodBundle>().Where((FoodBundle food) => food.ItemForBundle.EqualsDates(item)).FirstOrDefault() != null;
         }
         return retVal;
      }

      /// <summary>
      /// Base state is cleared first; every field set to null here is rebuilt on its next read.
      /// </summary>
      public override void Reset()
      {
         base.Reset();

         _deletedIssuances = null;
         _newIssuances = null;
         _itemsToIssue = null;
         _eUBalanceToIssueItems = null;

         _currentBundles = null;

         _purchasedFood = null;
         _purchaseInfos = null;
      }

      #endregion Public Functions


      #region Items to Issue

      public Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToIssue
      {
         get
         {
            if (_itemsToIssue == null)
            {
               //Distribute All of the currently purchased items
               DistributeAllPurchasedItems();

               // Order matters: purchased items are distributed first, then the unique bundle
               // items get the additional items, then undistributed quantities are applied to that
               // same dictionary.
               _itemsToIssue = GetUniqueItemsFromBundles();
               AddAdditionalItemsToIssuanceItems(_itemsToIssue);
               ApplyUndistributedQuantitiesToIssuance(_itemsToIssue);

               // The card service receives the same dictionary instance, so later changes to these
               // items are visible through both services.
               _cardService.ItemsToIssue = _itemsToIssue;

               _eUBalanceToIssueItems = null; //Force a recalculation
            }
            return _itemsToIssue;
         }
      }

      /// <summary>
      /// Passed straight through from the card service; this class keeps no copy.
      /// </summary>
      public Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsOnCard
      {
         get
         {
            return _cardService.ItemsOnCard;
         }
      }

      #endregion Items in Issuance

      #region Issuance Changes

      /// <summary>
      /// Created empty on first read, so callers never see null.
      /// </summary>
      public ClientList<cParticipantEBTIssuance> NewIssuances
      {
         get
         {
            if (_newIssuances == null)
            {
               _newIssuances = new ClientList<cParticipantEBTIssuance>();
            }
            return _newIssuances;
         }
      }

      public ClientList<cParticipantEBTIssuance> DeletedIssuances
      {
         get
         {
            if (_deletedIssuances == null)
            {
               _deletedIssuances = new ClientList<cParticipantEBTIssuance>();
            }
            return _deletedIssuances;
         }
      }

      /// <summary>
      /// The Contains guard makes repeated calls no-ops. Marking Removed and then leaving the new
      /// list also refreshes the issuance's food items with false.
      /// </summary>
      public void AddToDeletedIssuances(cParticipantEBTIssuance issuance)
      {
         if (!DeletedIssuances.Contains(issuance))
         {
            issuance.Removed = true;
            DeletedIssuances.Add(issuance);
            RemoveFromNewIssuances(issuance);
         }
      }

      /// <summary>
      /// Mirror of AddToDeletedIssuances: clears Removed, takes the issuance off the deleted list,
      /// then refreshes its food items with true.
      /// </summary>
      public void AddToNewIssuances(cParticipantEBTIssuance issuance)
      {
         if (!NewIssuances.Contains(issuance))
         {
            issuance.Removed = false;
            NewIssuances.Add(issuance);
            RemoveFromDeletedIssuances(issuance);
            RefreshFoodItems(issuance, true);
         }
      }

      /// <summary>
      /// Unlike RemoveFromNewIssuances, this does not refresh food items.
      /// </summary>
      public void RemoveFromDeletedIssuances(cParticipantEBTIssuance issuance)
      {
         if (DeletedIssuances.Contains(issuance))
         {
            DeletedIssuances.Remove(issuance);
         }
      }

      public void RemoveFromNewIssuances(cParticipantEBTIssuance issuance)
      {
         if (NewIssuances.Contains(issuance))
         {
            NewIssuances.Remove(issuance);
            RefreshFoodItems(issuance, false);
         }
      }

      /// <summary>
      /// Empties both lists without touching each issuance's Removed flag.
      /// </summary>
      public void ClearNewAndDeletedIssuances()
      {
         NewIssuances.Clear();
         DeletedIssuances.Clear();

         //Undistribute all of the distributed items
         RefreshFoodItems(null, false);
      }

      #endregion Issuance Changes


      #region Purchase Information

      /// <summary>
      /// Like every purchase getter below, this looks up the item's PurchaseInfo and returns one of
      /// its figures, or zero when no info is found.
      /// </summary>
      public decimal GetNewPurchases(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.NewPurchases;
         }
         return 0;
      }

      public decimal GetNetNewPurchases(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.NetNewPurchases;
         }
         return 0;
      }

      public decimal GetPreviousPurchases(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.PreviousPurchases;
         }
         return 0;
      }

      public decimal GetReturnedFormula(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.ReturnedFormula;
         }
         return 0;
      }

      public decimal GetTotalPurchases(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.TotalPurchases;
         }
         return 0;
      }

      public decimal GetTotalDistributions(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.TotalDistributions;
         }
         return 0;
      }

      public decimal GetUndistributedQuantity(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.UndistributedQuantity;
         }
         return 0;
      }

      public decimal GetUndistributedQuantityForParticipants(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.UndistributedQuantityForParticipants;
         }
         return 0;
      }

      public decimal GetCardCorrectionQuantity(IssuanceItem item)
      {
         PurchaseInfo info = GetPurchaseInfo(item);
         if (info != null)
         {
            return info.CardCorrectionQuantity;
         }
         return 0;
      }

      #endregion Purchase Information


      #region Get Food And Rules

      /// <summary>
      /// Produces one bundle for each food quantity in each issuance, keeping only bundles that end
      /// up with compatible foods.
      /// </summary>
      private ClientList<FoodBundle> GetFoodBundles(ClientList<cParticipantEBTIssuance> issuancesToUse)
      {
         ClientList<FoodBundle> bundles = new ClientList<FoodBundle>();

         foreach (cParticipantEBTIssuance issuance in issuancesToUse)
         {
            // Both use dates must have values; Value on an empty nullable throws.
            DateTime firstDate = issuance.FirstUseDtDate.Value;
            DateTime lastDate = issuance.LastUseDtDate.Value;

            List<FoodRuleDetail> foodRules = GetFoodRulesForIssuance(issuance, firstDate, out List<FIFoodQty> foodInIssuance);

            //For each food item  try to create a FoodBundle some may remain with yellow exclamation points
            foreach (FIFoodQty qty in foodInIssuance)
            {
               //A food bundle created from each food item in the Issuance
               FoodBundle foodBundle = new FoodBundle(qty, issuance.ParticipantReference, issuance, firstDate, lastDate);

               //Get all of the rules that contain this food
               List<FoodRuleDetail> compatibleRules = foodRules.FindAll(dd => dd.HasCompatibleFoods(qty));

               // Picks one rule from those holding this food, with the full issuance list and
               // first date as context; a null result leaves the bundle without details, so it is
               // then dropped.
               FoodRuleDetail detailToUse = SelectBestFoodRule(compatibleRules, issuancesToUse, firstDate);

               //Add each of the categories from the rule to the Bundle
               if (detailToUse != null)
               {
                  // Each category of the chosen rule becomes a detail, and every compatible rule
                  // is passed along with it.
                  foreach (FoodRuleCategory foodCat in detailToUse.FoodCategoriesByContainer.Values)
                  {
                     foodBundle.AddBundleDetail(foodCat, detailToUse, compatibleRules);
                  }
               }

               //Add the bundle if we have created something a foodRule should always be created for the 
               //foods in the Issuance even if that Rule is an empty Placebo
               if (foodBundle.CompatibleFoods.Count > 0)
               {
                  bundles.Add(foodBundle);
                  // The current quantity is reset only for bundles that are kept.
                  foodBundle.ResetCurrentQuantity();
               }
            }
         }

         //And now add any formula that needs it
         AddDetailsForFormula(bundles, issuancesToUse);

         // Formula details are added after every issuance has been processed, so that step sees
         // the whole bundle list.
         return bundles;
      }

      /// <summary>
      /// Only bundles whose dates equal the current period are handled, for distinct participants
      /// sorted by type. Each participant's ordered bundles get formula levels keyed by formula
      /// type code plus a maximum level, and each bundle gets a new WFL detail list with one entry
      /// per original detail. Bundles in other periods are left unchanged.
      /// </summary>
      private void UpdateBundlesWithWFL(ClientList<FoodBundle> bundles)
      {
         ClinicService.AssignBFLevelDescription();
         IssuanceDates currentPeriod = new IssuanceDates(CurrentPeriodIssuanceDate, "");
         List<cParticipant> participants = bundles.FindAll(bun => bun.Dates.Equals(currentPeriod)).ConvertAll(bun => bun.Participant).Distinct().ToList();
         participants.Sort(new ParticipantComparerByType());

         foreach (cParticipant part in participants)
         {
            List<FoodBundle> buns = OrderFoodBundlesByPreference(currentPeriod, null, part);
            Dictionary<string, decimal> formLevels = GetWICFormulaLevelNEQs(part, buns, out decimal maxFormLevel);

            foreach (FoodBundle bund in buns)
            {
               bund.CompatibleFoodsForWFL = new ClientList<FoodBundleDetail>();
               foreach (FoodBundleDetail origBundleDetail in bund.CompatibleFoods)
               {
                  bund.CompatibleFoodsForWFL.Add(CreateWFLBundleDetail(origBundleDetail, formLevels, maxFormLevel));
               }
            }
         }
      }

      /// <summary>
      /// Returns the original detail instance unchanged unless its category is formula and its
      /// formula type has a level.
      /// </summary>
      private FoodBundleDetail CreateWFLBundleDetail(FoodBundleDetail origBundleDetail, Dictionary<string, decimal> formLevels, decimal maxFormLevel)
      {
         FoodBundleDetail newBundDetail = origBundleDetail;

         FoodRuleCategory cat = origBundleDetail.Category;
         if (cat.IsFormula && formLevels.ContainsKey(cat.FormulaTypeCd))
         {
            //This is a formula category then see if it is usable
            decimal formLevel = formLevels[cat.FormulaTypeCd];

            //Create a new pseudo rule to hold this formula category
            cFoodRuleForProfile pseudoRule = origBundleDetail.RuleToUse.FoodRule.CloneMe();
            // The cloned rule gets a fixed name and a new ID so it never shares an ID with the
            // rule it was cloned from.
            pseudoRule.Name = "Generated WFL Rule";
            pseudoRule.FoodRuleID = Guid.NewGuid();

            //Clone the category with a new NEQ
            FoodRuleCategory newCat = cat.Clone(cat.SizeInUnits, formLevel);

            //Create a new Detail for the "New" rule
            FoodRuleDetail newRuleDetail = new FoodRuleDetail(pseudoRule, maxFormLevel, newCat);

            // The new detail lists only the pseudo rule as compatible, so it cannot fall back to
            // the original rules.
            newBundDetail = new FoodBundleDetail(newCat, newRuleDetail, new List<FoodRuleDetail> { newRuleDetail });
         }
         return newBundDetail;
      }

      #endregion Get Food Bundles


      #region Get Food and Rules

      /// <summary>
      /// Returns empty rules and empty food when the participant, package or profile is null.
      /// Otherwise cheque and cash items are merged and passed to CreateFoodDetailsForProfile, and
      /// only the values of the pairs it returns are kept. toggleSpecialDiet only affects the
      /// profile lookup and defaults to false.
      /// </summary>
      private List<FoodRuleDetail> GetFoodRulesForIssuance(cParticipantEBTIssuance issue, DateTime firstDate, out List<FIFoodQty> foodInIssuance, bool toggleSpecialDiet = false)
      {
         foodInIssuance = new List<FIFoodQty>();
         List<FoodRuleDetail> foodRules = new List<FoodRuleDetail>();

         //Need to be sure that we are using the Rules that apply to this participant
         cParticipant part = issue.ParticipantReference;

         //Need to be sure that we are using the food items that apply to this participant
         cParticipantRX package = GetIssuedPackage(issue);
         // Worked out from the proration code before the null checks, then used for both the food
         // item lookup and the rule details.
         byte packgeAmountAsNumberType = GetPackageAmount(issue.ProrationCd);

         if (part != null && package != null)
         {
            cPProfileReadOnly profile = GetParticipantProfileForPackage(part, firstDate, toggleSpecialDiet);
            if (profile != null)
            {
               ClientList<cFIFoodItem> cheques;
               ClientList<cFIFoodItem> cash;
               foodInIssuance = GetFoodItemsForNewIssuance(firstDate, package, packgeAmountAsNumberType, out cheques, out cash);

               ClientList<cFIFoodItem> allBenefits = new ClientList<cFIFoodItem>();
               allBenefits.AddRange(cheques);
               allBenefits.AddRange(cash);
               foodRules = CreateFoodDetailsForProfile(package, profile, packgeAmountAsNumberType, allBenefits, firstDate).ToList().ConvertAll(dd => dd.Value);
            }
         }

         return foodRules;
      }

      #endregion GetFoodAndRules
   }
}
