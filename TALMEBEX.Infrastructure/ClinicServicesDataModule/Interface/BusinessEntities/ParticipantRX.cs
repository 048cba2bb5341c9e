using System;
using System.Linq;
using System.Xml.Serialization;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities
{
    /// <summary>
    /// A food package prescribed to a participant for a date range. Its food items belong to the
    /// standard packages it names: SRx_ID for the full package, SRx1_ID and SRX2_ID for the one
    /// third and two thirds packages.
    /// </summary>
    public class cParticipantRX
    {
        public Guid ID { get; set; }
        public Guid? PPro_ID { get; set; }
        public Guid? SRx_ID { get; set; }
        public Guid? SRx1_ID { get; set; }
        public Guid? SRX2_ID { get; set; }
        public string Name { get; set; }
        public bool EditableIn { get; set; }
        public bool SpecialDietIn { get; set; }
        public bool VerifiedIn { get; set; }
        public bool DuplicateIn { get; set; }
        public DateTime EffectiveBegDtToUse { get; set; }
        public DateTime? EffectiveEndDtToUse { get; set; }

        /// <summary>Last day the medical documentation of a special diet package holds; none means no expiry.</summary>
        public DateTime? MedDocumentationEndDtToUse { get; set; }

        public ClientList<cFIFoodItem> cFIFoodItemList { get; set; } = new ClientList<cFIFoodItem>();

        /// <summary>First day of the issuance period the package was last validated for.</summary>
        [XmlIgnore]
        public DateTime IssuanceEffDate { get; set; }

        /// <summary>Set by the clinic service's AssignBFLevelDescription.</summary>
        [XmlIgnore]
        public string BFLevelDescription { get; set; } = string.Empty;

        /// <summary>Age and base age (months) of the fallback profile; (-1, -1) when there is none.</summary>
        [XmlIgnore]
        public (int, int) AgeForProfileFallback { get; set; } = (-1, -1);

        /// <summary>The food catalog; set when the family is loaded.</summary>
        internal IFoodRuleService FoodRules { get; set; }

        public int CompareCategoryNrandSubCategoryNr(cFIFoodItem x, cFIFoodItem y)
        {
            int result = x.CategoryNr.CompareTo(y.CategoryNr);
            return result != 0 ? result : x.SubcategoryNr.CompareTo(y.SubcategoryNr);
        }

        /// <summary>
        /// The package's items for the proration (1: one third, 2: two thirds, else full) that are
        /// not already in items (all of them when includeListed), with their category,
        /// subcategory, unit and description filled in from the food catalog.
        /// </summary>
        public ClientList<cFIFoodItem> PopulateFoodItemProdContainerFields(ClientList<cFIFoodItem> items, byte prorationValue, bool includeListed)
        {
            Guid? standardRxId = prorationValue == 1 ? SRx1_ID : prorationValue == 2 ? SRX2_ID : SRx_ID;
            ClientList<cProdContainerReadOnly> containers = FoodRules.GetContainers(false, false);
            ClientList<cProductReadOnly> products = FoodRules.GetProducts(false, true);
            ClientList<cFoodCategoryReadOnly> categories = FoodRules.GetFoodCategories(false, true);
            ClientList<cFIFoodItem> result = new ClientList<cFIFoodItem>();
            foreach (cFIFoodItem item in cFIFoodItemList.Where(fi => fi.SRX_ID == standardRxId && (includeListed || !items.Contains(fi))))
            {
                cProdContainerReadOnly container = containers.Find(c => c.ID == item.ContainerID);
                cProductReadOnly product = container != null ? products.Find(p => p.ID == container.Prod_ID) : null;
                cFoodCategoryReadOnly category = product != null ? categories.Find(fc => fc.ID == product.FC_ID) : null;
                if (category != null)
                {
                    item.CategoryNr = category.CategoryNr;
                    item.SubcategoryNr = product.SubCategoryNr;
                    item.FoodCategoryID = category.ID;
                    item.UOMCd = product.UOMCd;
                    item.CatSubCategoryDisplayName = container.FIDc;
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>True when the full package has items and every one is of a formula food category.</summary>
        public bool PkgIsAllFormula()
        {
            ClientList<cFIFoodItem> items = PopulateFoodItemProdContainerFields(new ClientList<cFIFoodItem>(), 0, true);
            ClientList<cFoodCategoryReadOnly> categories = FoodRules.GetFoodCategories(false, true);
            return items.Count > 0 && items.TrueForAll(item => categories.Exists(fc => fc.ID == item.FoodCategoryID && fc.FormulaIn));
        }

        /// <summary>A special diet package needs medical documentation that still holds on the date.</summary>
        public bool VerifyMedicalDocumentation(DateTime date)
        {
            return !SpecialDietIn || !MedDocumentationEndDtToUse.HasValue || date.Date <= MedDocumentationEndDtToUse.Value.Date;
        }

        /// <summary>
        /// Checks that the package fits the participant's profile for the period: it must have
        /// been prescribed for that profile (a fallback age lets a package pass when the profile
        /// fallback is on), and the participant's age on firstDate must lie in the profile's age
        /// range, widened to the fallback age when the fallback is on. Adds an alert per failure.
        /// </summary>
        public bool VerifyFoodPackage(ref cParticipant part, ref ClientList<Alert> alerts, cPProfileReadOnly profile,
            ClientList<cParticipant> availableParticipants, bool useProfileFallback, DateTime firstDate, DateTime endDate)
        {
            bool fallback = useProfileFallback && AgeForProfileFallback.Item1 >= 0;
            string label = part.FoodAlertParticipantLabel.ToString();
            bool valid = true;
            if (PPro_ID.HasValue && PPro_ID.Value != profile.ID && !fallback)
            {
                alerts.Add(new Alert(label, string.Empty, "The package was prescribed for a different participant profile."));
                valid = false;
            }
            if (part.BirthDtDate.HasValue)
            {
                int age = part.CalculateAgeInMonths(part.BirthDtDate, firstDate);
                int? maxAge = profile.MaxAgeMoNr;
                if (fallback && maxAge.HasValue && AgeForProfileFallback.Item1 > maxAge.Value)
                {
                    maxAge = AgeForProfileFallback.Item1;
                }
                if ((profile.MinAgeMoNr.HasValue && age < profile.MinAgeMoNr.Value) || (maxAge.HasValue && age > maxAge.Value))
                {
                    alerts.Add(new Alert(label, string.Empty, "The participant's age of " + age + " months is outside the package's profile."));
                    valid = false;
                }
            }
            return valid;
        }
    }

    /// <summary>A food item of a standard package (SRX_ID): a container, its quantity and the months it is given.</summary>
    public class cFIFoodItem
    {
        public cFIFoodItem()
        {
        }

        /// <summary>A copy of source with another sequence number and quantity.</summary>
        public cFIFoodItem(cFIFoodItem source, short fiSeqNr, short itemQt)
        {
            SFI_ID = source.SFI_ID;
            SRX_ID = source.SRX_ID;
            ContainerID = source.ContainerID;
            CategoryNr = source.CategoryNr;
            SubcategoryNr = source.SubcategoryNr;
            FoodCategoryID = source.FoodCategoryID;
            CatSubCategoryDisplayName = source.CatSubCategoryDisplayName;
            UOMCd = source.UOMCd;
            OddEvenCd = source.OddEvenCd;
            DirectShipIn = source.DirectShipIn;
            FISeqNr = fiSeqNr;
            ItemQt = itemQt;
        }

        public Guid SFI_ID { get; set; }
        public Guid? SRX_ID { get; set; }
        public short FISeqNr { get; set; }
        public Guid ContainerID { get; set; }
        public decimal ItemQt { get; set; }
        public string OddEvenCd { get; set; }
        public bool? DirectShipIn { get; set; }
        public short CategoryNr { get; set; }
        public short SubcategoryNr { get; set; }
        public Guid FoodCategoryID { get; set; }
        public string UOMCd { get; set; }
        public string CatSubCategoryDisplayName { get; set; }

        /// <summary>The name under which the food items are searched by property name.</summary>
        public Guid? SRx_ID
        {
            get { return SRX_ID; }
        }
    }

    /// <summary>A food item of a state food instrument (its ID is the instrument's SFI_ID).</summary>
    public class cSFIFoodItem
    {
        public Guid ID { get; set; }
        public Guid PCon_ID { get; set; }
        public decimal ItemQt { get; set; }
    }
}
