using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using System;
using System.Collections.Generic;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    /// <summary>
    /// Is responsible for keeping track of a rule (FoodRuleDetail.FoodRule), the FoodRuleCategories that were used to validate this rule (FoodRuleCategories), and the sum of maximum quantities - quantities already distributed from that rule. Basically, one of these keeps track of the allowable quantity is left in a food rule by containers
    /// </summary>
    public class FoodRuleDetail : IEqualityComparer<FoodRuleDetail>
    {
        /// <summary>
        /// This should be all the rules that share the same foodpackage and quantity.
        /// </summary>
        public cFoodRuleForProfile FoodRule;

        /// <summary>
        /// Copied from the rule's name at construction and only used for display.
        /// </summary>
        public string Name;

        /// <summary>
        /// FoodRule.FoodRuleMax * MultiplierForValidation from the food rule category
        /// </summary>
        public decimal MaxUnits;

        /// <summary>
        /// Current total quantity distributed by this rule
        /// </summary>
        public decimal Quantity;

        /// <summary>
        /// Keeps track of the key: Container ID, value: FoodRuleCategory it should be associated with for the maximum quantity determination
        /// </summary>
        public Dictionary<Guid, FoodRuleCategory> FoodCategoriesByContainer;

        public FoodRuleDetail()
        {
            FoodCategoriesByContainer = new Dictionary<Guid, FoodRuleCategory>();
        }

        public FoodRuleDetail(cFoodRuleForProfile rule, decimal maxUnits, FoodRuleCategory category)
            : this()
        {
            Name = rule.Name;
            FoodRule = rule;
            Quantity = default(decimal);
            MaxUnits = maxUnits;
            AddCategory(category);
        }

        /// <summary>
        /// Provides the maximum quantity for the given container. Used frequently to determine if a given rule allows for a container to be distributed.
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public decimal MaxQuantity(FoodRuleCategory category)
        {
            return MaxQuantity(category.Container.ID);
        }

        /// <summary>
        /// Provides the maximum quantity for the given container. Used frequently to determine if a given rule allows for a container to be distributed.
        /// </summary>
        /// <param name="containerID"></param>
        /// <returns></returns>
        public decimal MaxQuantity(Guid containerID)
        {
            decimal value = 0;

            // Containers this rule does not cover allow a maximum of 0.
            if (FoodCategoriesByContainer.ContainsKey(containerID))
            {
                FoodRuleCategory category = FoodCategoriesByContainer[containerID];
                // Converts the rule's units back to containers and rounds down to the issuance
                // step, e.g. MaxUnits 36 with multiplier 16 gives 2.25 under "QRTR" and 2 under
                // "WHOL".
                value = FoodBundleDetail.RoundForIssuanceCode(MaxUnits / category.MultiplierForValidation, category.IssuanceCd);
            }
            return value;
        }

        /// <summary>
        /// Checks to see if the rule even has food quantities of this kind
        /// </summary>
        /// <param name="qty"></param>
        /// <returns></returns>
        public bool HasCompatibleFoods(FIFoodQty qty)
        {
            return FoodCategoriesByContainer.ContainsKey(qty.ContainerID);
        }

        public void AddCategory(FoodRuleCategory category)
        {
            // The first category added for a container wins; null categories and later duplicates
            // are ignored.
            if (category != null && !FoodCategoriesByContainer.ContainsKey(category.Container.ID))
            {
                FoodCategoriesByContainer.Add(category.Container.ID, category);
            }
        }

        public override string ToString()
        {
            return Name + " (MaxUnits: " + MaxUnits.ToString() + ", Qty: " + Quantity.ToString() + ")";
        }

        /// <summary>
        /// Identity is the FoodRuleID alone, so details with different quantities or categories
        /// still compare equal; FoodRule must be set before this is called.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool isEqual = false;
            if (obj is FoodRuleDetail)
            {
                isEqual = (obj as FoodRuleDetail).FoodRule.FoodRuleID == FoodRule.FoodRuleID;
            }
            return isEqual;
        }

        public override int GetHashCode()
        {
            // Agrees with Equals, so hashed collections keep one detail per rule.
            return FoodRule.FoodRuleID.GetHashCode();
        }

        bool IEqualityComparer<FoodRuleDetail>.Equals(FoodRuleDetail x, FoodRuleDetail y)
        {
            return x.Equals(y);
        }

        int IEqualityComparer<FoodRuleDetail>.GetHashCode(FoodRuleDetail obj)
        {
            return obj.GetHashCode();
        }
    }
}
