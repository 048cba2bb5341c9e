using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using System.Collections.Generic;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    /// <summary>
    /// Compiled version of a FoodRuleCategory. This class flattens the food rule stuff since we don't care about many details such as product grp id.
    /// The point of this class is for storage and use in the fifoodqty class when analyzing bundles of food and for managing the maximum food package quantity.
    /// </summary>
    public class FoodRuleCategory : IEqualityComparer<FoodRuleCategory>
    {
        public cProdContainerReadOnly Container;
        public short Category;
        public short SubCategory;
        public string Description;
        public string SizeDescription;
        public int BundlePreference;
        public string UOM;
        public string IssuanceCd;
        public bool IsFormula;
        public bool IsMedical;
        public bool IsCash;
        public string FormulaTypeCd;

        private decimal sizeInUnits, nutEquivalent;

        public FoodRuleCategory(
            cProdContainerReadOnly container,
            cProductReadOnly product,
            short category,
            short subcategory,
            decimal sizeInUnits,
            string sizeDesc,
            decimal nutEquivalent,
            int bundlePreference,
            bool isFormula,
            bool isMedical,
            bool isCash
            )
        {
            Container = container;
            Category = category;
            SubCategory = subcategory;
            this.sizeInUnits = sizeInUnits;
            SizeDescription = sizeDesc;
            this.nutEquivalent = nutEquivalent;
            BundlePreference = bundlePreference;

            // Taken from the container, so a Clone keeps the same description.
            Description = container.FIDc;

            IsFormula = isFormula;
            IsMedical = isMedical;
            IsCash = isCash;

            // Assumes product and its UOMCd and FormulaTypeCd are non-null; a null throws here.
            UOM = GetUOMFromProduct(product);
            IssuanceCd = product.DecimalBasedIssuanceCd;
            FormulaTypeCd = product.FormulaTypeCd.Trim().ToUpper();
        }

        public FoodRuleCategory()
        { }

        /// <summary>
        /// Copies everything but the size and nutritional equivalent, which are replaced, so only
        /// the multipliers differ from this instance.
        /// </summary>
        public FoodRuleCategory Clone(decimal sizeInUnits, decimal nutEquivalent)
        {
            return new FoodRuleCategory()
                {
                    Container = this.Container,
                    Category = this.Category,
                    SubCategory = this.SubCategory,
                    sizeInUnits = sizeInUnits,
                    SizeDescription = this.SizeDescription,
                    nutEquivalent = nutEquivalent,
                    BundlePreference = this.BundlePreference,
                    Description = this.Description,
                    IsFormula = this.IsFormula,
                    IsMedical = this.IsMedical,
                    IsCash = this.IsCash,
                    UOM = this.UOM,
                    IssuanceCd = this.IssuanceCd,
                    FormulaTypeCd = this.FormulaTypeCd
                };
        }

        /// <summary>
        /// multiplier of the sizeinunits and nutequivalent used between WFL and eUBalance for validation of food rules. This number is exactly 28 * NutritionalEquivalentCoefficient / iufweight.
        /// </summary>
        public decimal MultiplierForValidation { get { return sizeInUnits * nutEquivalent; } }

        /// <summary>
        /// This number too is 28 * NutritionalEquivalentCoefficient / iufweight normally, but react may be reliant on this multiple being 1.0 in the future.
        /// </summary>
        public decimal MultiplerForQuantity { get { return sizeInUnits * nutEquivalent; } }

        /// <summary>
        /// nutequivalent
        /// </summary>
        public decimal NutritionalEquivalentCoefficient { get { return nutEquivalent; } }

        public decimal SizeInUnits { get { return sizeInUnits; } }

        private string GetUOMFromProduct(cProductReadOnly product)
        {
            // Any code other than "i" or "p" is treated as ounces.
            string uom = "oz";
            switch (product.UOMCd.Trim().ToLower())
            {
                case "i":
                    uom = "item(s)"; // This is how online WFL handles this, and is terrible. For floating point purposes this should be oz.
                    break;
                case "p":
                    uom = "dollars"; // This is how online WFL handles this, and is terrible. For floating point purposes this should be oz.
                    break;
            }
            return uom;
        }

        public override string ToString()
        {
            return Category.ToString("D2") + "-" + SubCategory.ToString("D3") + ": " + Description;
        }

        /// <summary>
        /// Categories are equal when their container IDs match, whatever the category numbers or
        /// sizes.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool isEqual = false;

            if (obj is FoodRuleCategory)
            {
                FoodRuleCategory category = (FoodRuleCategory)obj;
                isEqual = Container.ID == category.Container.ID;
            }

            return isEqual;
        }

        /// <summary>
        /// This hash is per instance, so two equal categories can hash differently; the
        /// IEqualityComparer form below hashes by container ID and matches Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        bool IEqualityComparer<FoodRuleCategory>.Equals(FoodRuleCategory x, FoodRuleCategory y)
        {
            return x.Container.ID == y.Container.ID;
        }

        /// <summary>
        /// Hashes the container ID to match the comparer's Equals above.
        /// </summary>
        int IEqualityComparer<FoodRuleCategory>.GetHashCode(FoodRuleCategory obj)
        {
            return obj.Container.ID.GetHashCode();
        }
    }
}
