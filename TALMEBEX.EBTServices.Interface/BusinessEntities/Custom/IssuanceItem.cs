/*
 * Represents one food line in an EBT issuance: a category/subcategory pair, a container, the
 * issuance period and a quantity, with an optional pending new quantity held apart from the
 * original. Every constructor that sets the period builds a new IssuanceDates from the one
 * supplied instead of keeping that reference. Display properties pad the codes and format the
 * quantity, and the issuance code decides how many decimals it shows. Static helpers parse the two
 * codes back out of a combined string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.EDISDataDefinitions;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    /// <summary>
    /// Equality and ordering use different keys: Equals and GetHashCode use ContainerID alone,
    /// and Compare orders by Category then SubCategory. Keep this in mind before using items in
    /// sorted sets.
    /// </summary>
    [Serializable]
    public class IssuanceItem : IEqualityComparer<IssuanceItem>, IComparer<IssuanceItem>
    { 
        public string Description { get; set; } = string.Empty;
        public string SizeDescription { get; set; } = string.Empty;

        /// <summary>
        /// _newQuantity stays null until a new quantity is set; that null is what HasNewQuantity
        /// reports and what NewQuantity falls back on.
        /// </summary>
        private decimal _quantity;
        private decimal? _newQuantity;
        private string _issuanceCode = string.Empty;

        /// <summary>
        /// Quantity is not set here and stays 0 until assigned; the empty default issuance code
        /// makes ConvertQuantity show whole numbers.
        /// </summary>
        public IssuanceItem(short category, short subCategory, IssuanceDates dates, Guid containerID, 
            string desc = "", string sizeDesc = "", string issuanceCode = "")
        {
            this.Category = category;
            this.SubCategory = subCategory;
            this.PeriodDates = new IssuanceDates(dates);
            this.ContainerID = containerID;
            this.Description = desc;
            this.SizeDescription = sizeDesc;
            _issuanceCode = issuanceCode;
        }
        public IssuanceItem(FoodBundle bundle)
        {
            this.Category = bundle.FoodQuantity.CategoryNr;
            this.SubCategory = bundle.FoodQuantity.SubCategoryNr;
            this.PeriodDates = new IssuanceDates(bundle.Dates);
            this.ContainerID = bundle.FoodQuantity.ContainerID;
            this.DirectShipInd = bundle.FoodQuantity.DirectShipInd;
            this.Quantity = bundle.OriginalQuantity;
            this.Description = bundle.DetailForFoodQuantity.Category.Description;
            this.SizeDescription = bundle.FoodQuantity.ContainerSizeDescription;
            _issuanceCode = bundle.FoodQuantity.DecimalIssuanceCd;
        }
        public IssuanceItem(FIFoodQty foodQty, IssuanceDates dates, decimal? newQuantity = null)
        {
            this.Category = foodQty.CategoryNr;
            this.SubCategory = foodQty.SubCategoryNr;
            this.PeriodDates = new IssuanceDates(dates);
            this.ContainerID = foodQty.ContainerID;
            this.DirectShipInd = foodQty.DirectShipInd;
            // A supplied newQuantity becomes Quantity itself, not a pending NewQuantity, so
            // HasNewQuantity stays false.
            if (newQuantity != null)
            {
                this.Quantity = newQuantity.Value;
            }
            else
            {
                this.Quantity = foodQty.ItemQuantityDecimal;
            }
            this.Description = foodQty.Description;
            this.SizeDescription = foodQty.ContainerSizeDescription;
            _issuanceCode = foodQty.DecimalIssuanceCd;
        }
        public IssuanceItem(IssuanceItem itemToClone, decimal? newQuantity = null)
        {
            if (itemToClone != null)
            {
                this.Category = itemToClone.Category;
                this.SubCategory = itemToClone.SubCategory;
                this.PeriodDates = new IssuanceDates(itemToClone.PeriodDates); 
                this.ContainerID = itemToClone.ContainerID;
                if (newQuantity != null)
                {
                    this.Quantity = newQuantity.Value;
                }
                else
                {
                    this.Quantity = itemToClone.Quantity;
                }
                this.DirectShipInd = itemToClone.DirectShipInd;
                this.Description = itemToClone.Description;
                this.SizeDescription = itemToClone.SizeDescription;
                // Copying the pending value only when one was set keeps HasNewQuantity the same as
                // on the source; reading NewQuantity unconditionally would turn the source's
                // fallback into a real value.
                if (itemToClone.HasNewQuantity)
                {
                    this.NewQuantity = itemToClone.NewQuantity;
                }
                _issuanceCode = itemToClone._issuanceCode;                
            }
        }
        public IssuanceItem()
        {
        }
        /// <summary>
        /// An issuance read back from the EBT processor starts at its earliest unique issuance and gets
        /// a new ID that purchases use to refer to it.
        /// </summary>
        public IssuanceItem(EbtIssuance issuance)
        {
            this.ID = Guid.NewGuid();
            // Min over the nullable start dates yields null when there are no unique issuances or
            // none has a start date, and that case falls back to DateTime.MinValue.
            // IssuanceStartDate keeps only the date part, and category, container and period are
            // left unset.
            this.TransactionStartDate = issuance.EBTUniquelIssuances.Min(unique => unique.UniqueIssuanceStartDate) ?? DateTime.MinValue;
            this.IssuanceStartDate = this.TransactionStartDate.Date;
        }

        public short Category { get; set; }
        public short SubCategory { get; set; }
        public Guid ContainerID { get; set; }
        public IssuanceDates PeriodDates { get; set; }

        public bool IsNew { get; set; } = false;
        public bool DirectShipInd { get; set; } = false;
        public Guid ID { get; set; }
        public DateTime IssuanceStartDate { get; set; }
        public DateTime TransactionStartDate { get; set; }
        public List<IssuanceFood> EBTIssuedFoods { get; set; }
        public decimal Quantity
        {
            get
            {
                return _quantity;
            }
            set
            {
                _quantity = value;
            }
        }
        /// <summary>
        /// Returns Quantity until a new value is set, so only HasNewQuantity tells a pending change
        /// from the original.
        /// </summary>
        public decimal NewQuantity
        {
            get
            {
                return _newQuantity != null ? _newQuantity.Value : this.Quantity;
            }
            set
            {
                _newQuantity = value;
            }
        }

        public string IssuanceCode
        {
            get
            {
                return _issuanceCode;
            }
        }

        public bool HasNewQuantity
        {
            get
            {
                return _newQuantity != null;
            }
        }
        /// <summary>
        /// For Category 2 and SubCategory 15 this gives "02015", while CatSubCatDescription gives
        /// "02 015"; the padding is a minimum width, so a category of 123 still prints all three
        /// digits.
        /// </summary>
        public string CatSubCatCode
        {
            get
            {
                return this.CategoryCode + this.SubCategoryCode;
            }
        }
        public string CategoryCode
        {
            get
            {
                return Category.ToString("D2");
            }
        }
        public string SubCategoryCode
        {
            get
            {
                return SubCategory.ToString("D3");
            }
        }
        public string CatSubCatDescription
        {
            get
            {
                return this.CategoryCode + " " + this.SubCategoryCode;
            }
        }
        public string QuantityDescription
        {
            get
            {
                return ConvertQuantity(this.Quantity);
            }
        }
        public string NewQuantityDescription
        {
            get
            {
                return ConvertQuantity(this.NewQuantity);
            }
        }

        public string FullDescription
        {
            get
            {
                return this.CatSubCatDescription + " " + this.Description + " - " + this.QuantityDescription + " " + this.SizeDescription;
            }
        }
        public string FullDescriptionWithNewQuantity
        {
            get
            {
                return this.CatSubCatDescription + " " + this.Description + " - " + this.NewQuantityDescription + " " + this.SizeDescription;
            }
        }
        public void ResetNewQuantity()
        {
            _newQuantity = null;
        }
        /// <summary>
        /// Any code other than the listed ones uses the whole-number format; for 2.4, HUND or QRTR
        /// give "2.40", HALF or TENS give "2.4", and WHOL or any other code gives "2".
        /// </summary>
        internal string ConvertQuantity(decimal quantity)
        {
            string result = quantity.ToString("##0");
            switch (_issuanceCode)
            {
                case "HUND":
                case "QRTR":
                    result = quantity.ToString("##0.00");
                    break;
                case "HALF":
                case "TENS":
                    result = quantity.ToString("##0.0");
                    break;
                case "WHOL":
                    result = quantity.ToString("##0");
                    break;
                default:
                break;
            }
            return result;
        }
        /// <summary>
        /// Spaces and dashes are removed before the first two characters are parsed, so "02 015"
        /// and "02-015" both give 2. Non-numeric characters give 0, and a code shorter than two
        /// characters after stripping makes Substring throw.
        /// </summary>
        public static short GetCategoryFromCatSubcatCode(string code)
        {
            code = code.Replace(" ", "");
            code = code.Replace("-", "");
            short result = 0;
            Int16.TryParse(code.Substring(0, 2), out result);
            return result;
        }
        /// <summary>
        /// Parses everything after the first two characters, so "02-015" gives 15; a stripped code
        /// of exactly two characters leaves an empty string that parses to 0, and a shorter one
        /// throws.
        /// </summary>
        public static short GetSubCategoryFromCatSubcatCode(string code)
        {
            code = code.Replace(" ", "");
            code = code.Replace("-", "");
            short result = 0;
            Int16.TryParse(code.Substring(2), out result);
            return result;
        }
        /// <summary>
        /// Only the container ID is compared, against another item or a FoodBundleDetail's category
        /// container; dates, quantities and codes are ignored, and null or any other type gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool result = false;
            if (obj is IssuanceItem)
            {
                result = ((IssuanceItem)obj).ContainerID == this.ContainerID;
            }
            else if (obj is FoodBundleDetail)
            {
                result = (obj as FoodBundleDetail).Category.Container.ID == this.ContainerID;
            }
            return result;
        }
        /// <summary>
        /// A null item fails the container check first, so the argument's PeriodDates is never read
        /// in that case.
        /// </summary>
        public bool EqualsDates(IssuanceItem item)
        {
            return this.Equals(item) && PeriodDates.Equals(item.PeriodDates);
        }
        /// <summary>
        /// Hashes only ContainerID, so items equal under either Equals or EqualsDates share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 19;
            unchecked
            {
                hash = hash * 27 + this.ContainerID.GetHashCode();
            }
            return hash;
        }

        public override string ToString()
        {
            return this.FullDescription;
        }

        /// <summary>
        /// Uses the stricter EqualsDates, so a HashSet built with this comparer keeps separate
        /// entries for the same container in different periods; a null x throws.
        /// </summary>
        bool IEqualityComparer<IssuanceItem>.Equals(IssuanceItem x, IssuanceItem y)
        {
            return x.EqualsDates(y);
        }

        int IEqualityComparer<IssuanceItem>.GetHashCode(IssuanceItem obj)
        {
            return obj.GetHashCode();
        }

        /// <summary>
        /// Container and dates play no part, so two items with category 2 and subcategory 15 but
        /// different containers compare as 0, while category 2 sorts before category 3 whatever the
        /// subcategory.
        /// </summary>
        int IComparer<IssuanceItem>.Compare(IssuanceItem x, IssuanceItem y)
        {
            int result = 0;
            if (x.Category > y.Category)
            {
                result = 1;
            }
            else if (x.Category < y.Category)
            {
                result = -1;
            }
            else if (x.SubCategory > y.SubCategory)
            {
                result = 1;
            }
            else if (x.SubCategory < y.SubCategory)
            {
                result = -1;
            }
            else
            {
                result = 0;
            }
            return result;
        }
    }
}
