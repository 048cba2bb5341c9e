/*
 * Serves the food rule catalogue from six reference files, each loaded by its lazy property the
 * first time a method needs it and kept from then on. The public getters wrap the cached lists in
 * new ClientList instances, so callers may add or remove entries without touching the cache,
 * though the items themselves are shared. Lookups by id return the first match or null.
 * GetFoodRulesForProfile filters by profile and date, and both attribute-based profile overloads
 * go through FindProfile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.Services;
using TALMEBEX.Infrastructure;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;

namespace TALMEBEX.FoodRuleController
{
    /// <summary>A food rule as stored in Data/FoodRules.xml: its profile and the dates it is in force.</summary>
    public class FoodRuleRow : cFoodRuleForProfile
    {
        /// <summary>
        /// Compared with the requested profile id in GetFoodRulesForProfile.
        /// </summary>
        public Guid PPro_ID { get; set; }
        public DateTime EffectiveBegDt { get; set; }
        /// <summary>
        /// Null means the rule has no end and stays in force from its begin date on.
        /// </summary>
        public DateTime? EffectiveEndDt { get; set; }
    }

    /// <summary>A formula level as stored in Data/FormulaLevels.xml: its level number and age range in months.</summary>
    public class FormulaLevelRow : cWICFormulaLevelReadOnly
    {
        public int LevelNr { get; set; }
        /// <summary>
        /// Both bounds are inclusive in GetWICFormulaLevel. A 0–3 row matches ages 0, 3 and
        /// everything between.
        /// </summary>
        public byte MinAgeMoNr { get; set; }
        public byte MaxAgeMoNr { get; set; }
    }

    /// <summary>The food rule catalogue, read once per file from Data/.</summary>
    public class FoodRuleService : IFoodRuleService
    {
        private List<cProdContainerReadOnly> _containers;
        private List<cProductReadOnly> _products;
        private List<cFoodCategoryReadOnly> _foodCategories;
        private List<cPProfileReadOnly> _profiles;
        private List<FoodRuleRow> _foodRules;
        private List<FormulaLevelRow> _formulaLevels;

        private List<cProdContainerReadOnly> Containers
        {
            // Loads once, and later calls return the same list. If the file is missing,
            // File.OpenRead throws before the assignment, so the field stays null and the next
            // call tries again.
            get { return _containers ?? (_containers = ReferenceData.Load<cProdContainerReadOnly>("Containers")); }
        }

        private List<cProductReadOnly> Products
        {
            get { return _products ?? (_products = ReferenceData.Load<cProductReadOnly>("Products")); }
        }

        private List<cFoodCategoryReadOnly> FoodCategories
        {
            get { return _foodCategories ?? (_foodCategories = ReferenceData.Load<cFoodCategoryReadOnly>("FoodCategories")); }
        }

        private List<cPProfileReadOnly> Profiles
        {
            get { return _profiles ?? (_profiles = ReferenceData.Load<cPProfileReadOnly>("Profiles")); }
        }

        private List<FoodRuleRow> FoodRules
        {
            get { return _foodRules ?? (_foodRules = ReferenceData.Load<FoodRuleRow>("FoodRules")); }
        }

        private List<FormulaLevelRow> FormulaLevels
        {
            get { return _formulaLevels ?? (_formulaLevels = ReferenceData.Load<FormulaLevelRow>("FormulaLevels")); }
        }

        public ClientList<cProdContainerReadOnly> GetContainers(bool flag1, bool flag2)
        {
            return new ClientList<cProdContainerReadOnly>(Containers);
        }

        public ClientList<cProductReadOnly> GetProducts(bool flag1, bool flag2)
        {
            return new ClientList<cProductReadOnly>(Products);
        }

        public ClientList<cFoodCategoryReadOnly> GetFoodCategories(bool flag1, bool flag2)
        {
            return new ClientList<cFoodCategoryReadOnly>(FoodCategories);
        }

        /// <summary>Each product of the catalogue is its own detail product.</summary>
        public ClientList<cDetailProductReadOnly> GetAllDetailProducts(bool flag)
        {
            // Builds new detail objects on each call, carrying only the product ID.
            return new ClientList<cDetailProductReadOnly>(Products.Select(product => new cDetailProductReadOnly { ID = product.ID }));
        }

        public ClientList<cFoodRuleForProfile> GetFoodRulesForProfile(Guid profileId, DateTime asOf)
        {
            // Only the date parts are compared and both ends are inclusive, so a rule that ends on
            // asOf's day still counts, whatever its time of day.
            return new ClientList<cFoodRuleForProfile>(FoodRules.Where(rule => rule.PPro_ID == profileId
                && rule.EffectiveBegDt.Date <= asOf.Date
                && (!rule.EffectiveEndDt.HasValue || rule.EffectiveEndDt.Value.Date >= asOf.Date)));
        }

        public cPProfileReadOnly GetParticipantProfile(Guid profileId)
        {
            return Profiles.Find(profile => profile.ID == profileId);
        }

        public cPProfileReadOnly GetParticipantProfile(string participantTypeCd, string bfLevelCd, bool specialDiet, bool multiples, byte? ageInMonths)
        {
            // The single age is used for both ends, so it must lie inside the range. For example,
            // 7 fits a 6–11 profile but not a 0–5 one.
            return FindProfile(participantTypeCd, bfLevelCd, ageInMonths, ageInMonths);
        }

        public cPProfileReadOnly GetParticipantProfile(string participantTypeCd, string bfLevelCd, bool specialDiet, bool multiples, byte? ageInMonths, byte baseAgeInMonths)
        {
            // The base age is the lower end and the current age the upper end, so the whole span
            // must fit. Base 6 and age 13 fit a 6–23 profile but not a 12–23 one, because 12 is
            // greater than 6.
            return FindProfile(participantTypeCd, bfLevelCd, baseAgeInMonths, ageInMonths);
        }

        public cProductReadOnly GetProduct(Guid productId)
        {
            return Products.Find(product => product.ID == productId);
        }

        public cWICFormulaLevelReadOnly GetWICFormulaLevel(int ageInMonths, string wicFormulaFormsCd, int level)
        {
            // IsEqual trims only the row's code, not the argument, and a row with a null form code
            // never matches.
            return FormulaLevels.Find(row => row.LevelNr == level
                && row.WICFormulaFormsCd.IsEqual(wicFormulaFormsCd)
                && row.MinAgeMoNr <= ageInMonths && ageInMonths <= row.MaxAgeMoNr);
        }

        /// <summary>
        /// Type and level must match (a profile without a level fits any level); with ages given,
        /// the profile's range (open where a bound is missing) must hold fromAge through toAge.
        /// </summary>
        private cPProfileReadOnly FindProfile(string participantTypeCd, string bfLevelCd, byte? fromAge, byte? toAge)
        {
            // Find takes the first qualifying profile in file order, so where a levelless profile
            // and a level-matching one both fit, the earlier one wins. Missing bounds act as 0 and
            // 255. A null type on either side never matches.
            return Profiles.Find(profile => profile.ParticipantTypeCd.IsEqual(participantTypeCd)
                && (string.IsNullOrWhiteSpace(profile.BFLevelCd) || profile.BFLevelCd.IsEqual(bfLevelCd))
                && (!fromAge.HasValue || (profile.MinAgeMoNr ?? 0) <= fromAge.Value)
                && (!toAge.HasValue || toAge.Value <= (profile.MaxAgeMoNr ?? byte.MaxValue)));
        }
    }
}
