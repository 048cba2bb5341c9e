using System;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.FoodRuleController.Interface.BusinessEntities
{
    /// <summary>A food category (milk, eggs, infant formula...) and how it is issued.</summary>
    public class cFoodCategoryReadOnly
    {
        public Guid ID { get; set; }
        public byte CategoryNr { get; set; }
        public bool FormulaIn { get; set; }
        public bool? MedicalFoodIn { get; set; }
        public bool? CashValueVoucherIn { get; set; }
    }

    /// <summary>A product of a food category, with its subcategory and issuance step.</summary>
    public class cProductReadOnly
    {
        public Guid ID { get; set; }
        public Guid FC_ID { get; set; }
        public int? BundlePreferenceNr { get; set; }
        public string DecimalBasedIssuanceCd { get; set; }
        public string FormulaTypeCd { get; set; }
        public short SubCategoryNr { get; set; }
        public string UOMCd { get; set; }
        public ClientList<cFRProdReadOnly> cFRProdReadOnlyList { get; set; } = new ClientList<cFRProdReadOnly>();
    }

    /// <summary>The nutritional equivalent of a product under one food rule.</summary>
    public class cFRProdReadOnly
    {
        public Guid FDR_ID { get; set; }
        public decimal NutritionalEqNr { get; set; }
    }

    /// <summary>A container of a product; its size is counted in the product's units.</summary>
    public class cProdContainerReadOnly
    {
        public Guid ID { get; set; }
        public Guid Prod_ID { get; set; }
        public Guid FoodCategoryID { get; set; }
        public Guid? OPCon_ID { get; set; }
        public string ContainerSizeCd { get; set; }
        public string FIDc { get; set; }
        public decimal? PreparedSizeNr { get; set; }
        public decimal UnitsPerContainerNr { get; set; }
    }

    public class cDetailProductReadOnly
    {
        public Guid ID { get; set; }
    }

    /// <summary>A participant profile: participant type, breastfeeding level and age range in months.</summary>
    public class cPProfileReadOnly
    {
        public Guid ID { get; set; }
        public string BFLevelCd { get; set; }
        public string ParticipantTypeCd { get; set; }
        public byte? MinAgeMoNr { get; set; }
        public byte? MaxAgeMoNr { get; set; }
    }

    /// <summary>A food rule of a profile: the most units of its foods a full, 1/3 or 2/3 package may hold.</summary>
    public class cFoodRuleForProfile
    {
        public Guid FoodRuleID { get; set; }
        public string Name { get; set; }
        public decimal MaxConstraintNr { get; set; }
        public decimal Partial1ConstraintNr { get; set; }
        public decimal Partial2ConstraintNr { get; set; }
        public ClientList<cFoodInFoodRule> cFoodInFoodRuleList { get; set; } = new ClientList<cFoodInFoodRule>();

        public cFoodRuleForProfile CloneMe()
        {
            cFoodRuleForProfile clone = (cFoodRuleForProfile)MemberwiseClone();
            clone.cFoodInFoodRuleList = new ClientList<cFoodInFoodRule>(cFoodInFoodRuleList);
            return clone;
        }
    }

    public class cFoodInFoodRule
    {
        public Guid ContainerID { get; set; }
    }

    /// <summary>The most reconstituted ounces of a formula form for an age.</summary>
    public class cWICFormulaLevelReadOnly
    {
        public decimal MaxOunceNr { get; set; }
        public string WICFormulaFormsCd { get; set; }
    }
}

namespace TALMEBEX.FoodRuleController.Interface.Services
{
    public interface IFoodRuleService
    {
        ClientList<cProdContainerReadOnly> GetContainers(bool flag1, bool flag2);
        ClientList<cProductReadOnly> GetProducts(bool flag1, bool flag2);
        ClientList<cFoodCategoryReadOnly> GetFoodCategories(bool flag1, bool flag2);
        ClientList<cDetailProductReadOnly> GetAllDetailProducts(bool flag);

        /// <summary>The food rules of the profile in force on asOf.</summary>
        ClientList<cFoodRuleForProfile> GetFoodRulesForProfile(Guid profileId, DateTime asOf);

        cPProfileReadOnly GetParticipantProfile(Guid profileId);

        /// <summary>
        /// The profile of that participant type and breastfeeding level whose age range holds
        /// ageInMonths; a null age matches any range, and a profile without a level fits any level.
        /// </summary>
        cPProfileReadOnly GetParticipantProfile(string participantTypeCd, string bfLevelCd, bool specialDiet, bool multiples, byte? ageInMonths);

        /// <summary>As above, for a range that covers baseAgeInMonths through ageInMonths (the profile fallback).</summary>
        cPProfileReadOnly GetParticipantProfile(string participantTypeCd, string bfLevelCd, bool specialDiet, bool multiples, byte? ageInMonths, byte baseAgeInMonths);

        cProductReadOnly GetProduct(Guid productId);

        /// <summary>The formula level of that form and level number for the age, or null.</summary>
        cWICFormulaLevelReadOnly GetWICFormulaLevel(int ageInMonths, string wicFormulaFormsCd, int level);
    }
}
