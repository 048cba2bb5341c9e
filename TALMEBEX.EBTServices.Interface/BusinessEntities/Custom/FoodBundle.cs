using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using System;
using System.Collections.Generic;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    /// <summary>
    /// One participant's quantity of a single food for one issuance period, along with the
    /// categories that food could also be issued under.
    /// </summary>
    public class FoodBundle
    {
        public FIFoodQty FoodQuantity;
        public cParticipant Participant;
        public cParticipantEBTIssuance Issuance;
        public IssuanceDates Dates;

        // A list of FoodBundleDetails (for this FoodQuantity) that could be handled using another food category (e.g. could this ounce of cereal instead use 0.75 oz of cereal from another container)
        public ClientList<FoodBundleDetail> CompatibleFoods;

        // An entirely separate list just for WFL - for instance, exact cheese (1 lb cheddar), a 10 oz. from WFL, may fit in a 9.25 from the 1b cheddar, but would be better off in its exact rule.
        public ClientList<FoodBundleDetail> CompatibleFoodsForWFL;

        // Let's you fix this bundle of food to use one with a smaller or larger quantity, to stop auto repairing
        // Can be used as the resetting point for sliders?
        public decimal OriginalQuantity { get; internal set; }
        private IssuanceItem _itemForBundle;

        public decimal TotalUnitsRemovedForWFL { get; set; }
        public decimal TotalUnitsRemovedForRule { get; set; }

        public FoodBundle(FIFoodQty qty, cParticipant part, cParticipantEBTIssuance issue, System.DateTime firstDate, System.DateTime lastDate)
        {
            FoodQuantity = qty;
            Participant = part;
            Issuance = issue;
            Dates = new IssuanceDates(firstDate, lastDate, "");

            CompatibleFoods = new ClientList<FoodBundleDetail>();
            // A removed issuance starts at 0 and stays so through ResetCurrentQuantity.
            OriginalQuantity = issue.Removed ? 0 : qty.ItemQuantityDecimal;
        }

        public void ResetCurrentQuantity()
        {
            CurrentQuantity = OriginalQuantity;
        }

        public void ResetNewQuantity()
        {
            ItemForBundle.ResetNewQuantity();
        }

        /// <summary>
        /// This can be internally managed later, this is just set by the analysis.
        /// </summary>
        public decimal CurrentQuantity { get { return ItemForBundle.Quantity; } set { ItemForBundle.Quantity = value; } }

        /// <summary>
        /// Number of units to be issued based using monthly issuance code interval of this bundle.
        /// </summary>
        public decimal NewQuantity { get { return ItemForBundle.NewQuantity; } set { ItemForBundle.NewQuantity = value; } }

        /// <summary>
        /// RoundedCurrentQuantity sets CurrentQuantity to this value.
        /// </summary>
        public decimal RoundedCurrentQuantity { get { return DetailForFoodQuantity.RoundForIssuanceCode(CurrentQuantity); } }

        /// <summary>
        /// No use yet. Test for rounding errors in the future.
        /// </summary>
        public decimal RoundedUpCurrentQuantity { get

            {
                decimal quantity = CurrentQuantity;
                if (RoundingRequired)
                    quantity = DetailForFoodQuantity.RoundForIssuanceCode(CurrentQuantity + DetailForFoodQuantity.IssuanceFraction);

                return quantity;
            }
        }

        public bool RoundingRequired { get { return CurrentQuantity != RoundedCurrentQuantity; } }

        public IssuanceItem ItemForBundle
        {
            get
            {
                if (_itemForBundle == null)
                {
                    // Created on first use and passed this bundle, so it should not be read before
                    // the bundle's fields are set.
                    _itemForBundle = new IssuanceItem(this);
                }
                return _itemForBundle;
            }
        }

        public FoodBundleDetail DetailForFoodQuantity
        {
            // Looks for the detail of this bundle's own container, so ignoreFoodQuantity must stay
            // false here.
            get { return FindCompatibleFood(FoodQuantity, false, false); }
        }

        public FoodBundleDetail DetailForWFL
        {
            get
            {
                return FindCompatibleFood(FoodQuantity, false, true);
            }
        }

        public bool UsesWFL
        {
            get
            {
                // Compares references; it is true when the WFL list holds another instance or has
                // no match.
                return DetailForFoodQuantity != DetailForWFL;
            }
        }

        public int BundlePreferenceForFoodQuantity
        {
            get
            {
                return DetailForFoodQuantity.Category.BundlePreference;
            }
        }

        public FoodBundleDetail AddBundleDetail(FoodRuleCategory category, FoodRuleDetail ruleToUse, List<FoodRuleDetail> rulesForDetail)
        {
            FoodBundleDetail bundleDetail = new FoodBundleDetail(category, ruleToUse, rulesForDetail);

            // Prevent duplicate categories
            if (!CompatibleFoods.Exists(cf => cf.Category.Equals(category))) // IMPORTANT!
            {
                CompatibleFoods.Add(bundleDetail);
            }
                
            return bundleDetail;
        }

        /// <summary>
        /// Determine if the issuance item and food resulted in an issuance
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool MatchesIssuanceItem(IssuanceItem item)
        {
            // what if another food has this food category... then it should use the food category + container
            return item.Category == FoodQuantity.CategoryNr && item.SubCategory == FoodQuantity.SubCategoryNr && Dates.Equals(item.PeriodDates);
        }

        public FoodBundleDetail FindCompatibleFood(FIFoodQty matchFoodQty, bool ignoreFoodQuantity = true, bool checkWFL = false)
        {
            FoodBundleDetail fbd;
            if (checkWFL)
            {
                // With ignoreFoodQuantity on, the bundle's own container is skipped, which leaves
                // only the alternatives.
                fbd = CompatibleFoodsForWFL.Find(fd => fd.Equals(matchFoodQty) && (ignoreFoodQuantity ? !fd.Equals(this.FoodQuantity) : true));
            }
            else
            {
                fbd = CompatibleFoods.Find(fd => fd.Equals(matchFoodQty) && (ignoreFoodQuantity ? !fd.Equals(this.FoodQuantity) : true));
            }

            return fbd;
        }

        public FoodBundleDetail FindCompatibleFood(IssuanceItem item, bool ignoreFoodQuantity = false, bool checkWFL = false)
        {
            FoodBundleDetail fbd;
            if (checkWFL)
            {
                fbd = CompatibleFoodsForWFL.Find(fd => fd.Equals(item) && (ignoreFoodQuantity ? !fd.Equals(FoodQuantity) : true));
            }
            else
            {
                fbd = CompatibleFoods.Find(fd => fd.Equals(item) && (ignoreFoodQuantity ? !fd.Equals(FoodQuantity) : true));
            }

            return fbd;
        }

        /// <summary>
        /// Only searches CompatibleFoods, never the WFL list.
        /// </summary>
        public bool HasCompatibleFood(IssuanceItem item, bool ignoreThisItem = false)
        {
            return FindCompatibleFood(item, ignoreThisItem) != null;
        }

        public override string ToString()
        {
            return DetailForFoodQuantity.Category.ToString() + " - " + Dates.ToString() + " - " + Participant.FullNameFirstNameFirst;
        }
    }

    public class FoodBundleDetail
    {
        public FoodRuleCategory Category;

        // The rule used to find a better fit...
        public FoodRuleDetail RuleToUse;

        // All the FoodRules that match to a category where the category is in Category (in case they share the same container).
        public List<FoodRuleDetail> RulesForDetail;

        public FoodBundleDetail(FoodRuleCategory category, FoodRuleDetail ruleToUse, List<FoodRuleDetail> rulesForDetail)
        {
            Category = category;
            RuleToUse = ruleToUse;
            RulesForDetail = rulesForDetail;
        }

        public string IssuanceCd { get { return Category.IssuanceCd; } }

        /// <summary>
        /// Unknown codes use whole units, the same as "WHOL".
        /// </summary>
        public decimal IssuanceFraction
        {
            get
            {
                decimal increment = 1.0m;

                switch (IssuanceCd)
                {
                    case "WHOL":
                        increment = 1.0m;
                        break;
                    case "HALF":
                        increment = 0.5m;
                        break;
                    case "QRTR":
                        increment = 0.25m;
                        break;
                    case "TENS":
                        increment = 0.10m;
                        break;
                    case "HUND":
                        increment = 0.01m;
                        break;
                }

                return increment;
            }
        }

        /// <summary>
        /// Uses this detail's category issuance code.
        /// </summary>
        public decimal RoundForIssuanceCode(decimal quantity)
        {
            return RoundForIssuanceCode(quantity, IssuanceCd);
        }

        /// <summary>
        /// Round the quantity down to the issuance code if necessary
        /// </summary>
        /// <param name="quantity"></param>
        /// <param name="issuanceCd"></param>
        /// <returns></returns>
        public static decimal RoundForIssuanceCode(decimal quantity, string issuanceCd)
        {
            decimal value = quantity;
            switch (issuanceCd)
            {
                case "WHOL":
                    // The cast to int limits the quantity to the int range and overflows outside
                    // it.
                    value = (int)Math.Floor(quantity);
                    break;
                case "HALF":
                    decimal remainder = quantity - (int)Math.Floor(quantity);
                    if (remainder < 0.5m) // 1.4 -> 1.0
                    {
                        value = (int)(Math.Floor(quantity)) + 0;
                    }
                    else // 2.99
                    {
                        value = (int)Math.Floor(quantity) + 0.5m;
                    }
                    break;
                case "QRTR":
                    remainder = quantity - (int)Math.Floor(quantity);
                    if (remainder < 0.25m) // 3.24 -> 3.0
                    {
                        value = (int)(Math.Floor(quantity)) + 0;
                    }
                    else if (remainder < 0.5m) // 3.49 -> 3.25
                    {
                        value = (int)Math.Floor(quantity) + 0.25m;
                    }
                    else if (remainder < 0.75m) // 3.74 -> 3.5
                    {
                        value = (int)Math.Floor(quantity) + 0.50m;
                    }
                    else // 4.99 -> 4.75
                    {
                        value = (int)Math.Floor(quantity) + 0.75m;
                    }
                    break;
                case "TENS":
                    int whole = (int)Math.Floor(quantity);
                    // TENS and HUND round to the nearest step using banker's rounding, not down as
                    // the other codes do, e.g. 2.25 with "TENS" gives 2.2 and 2.26 gives 2.3.
                    decimal minor = (quantity - whole) * 10;
                    decimal rounded = Math.Round(minor, 0) / 10;
                    value = whole + rounded;
                    break;
                case "HUND":
                    whole = (int)Math.Floor(quantity);
                    minor = (quantity - whole) * 100;
                    rounded = Math.Round(minor, 0) / 100;
                    value = whole + rounded;
                    break;
            }

            return value;
        }

        public override bool Equals(object obj)
        {
            bool isEqual = false;

            if (obj is FoodBundleDetail)
            {
                isEqual = (obj as FoodBundleDetail).Category.Equals(Category);
            }
            else if (obj is FoodRuleCategory)
            {
                isEqual = (obj as FoodRuleCategory).Equals(Category);
            }
            else if (obj is FIFoodQty)
            {
                FIFoodQty qty = obj as FIFoodQty;
                // Matches a food quantity by container ID alone.
                isEqual = Category.Container.ID == qty.ContainerID;
            }
            else if (obj is IssuanceItem)
            {
                // Delegates the match to the IssuanceItem.
                isEqual = (obj as IssuanceItem).Equals(this);
            }

            return isEqual;
        }

        public override string ToString()
        {
            return Category.ToString() + " (" + IssuanceCd + ")";
        }
    }
}
