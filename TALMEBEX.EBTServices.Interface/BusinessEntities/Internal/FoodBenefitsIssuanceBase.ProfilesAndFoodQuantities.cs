/*
 * Decides whether a participant's benefits for a period should be issued or reissued, chooses the
 * participant profile whose food rules apply, and turns those rules and saved food items into
 * per-rule limits and FIFoodQty lines. NeedsIssuingOrReissuing compares the participant's saved
 * EBT issuances with the package found for the period and returns the chosen profile through an
 * out parameter. CreateFoodDetailsForProfile reads food rules for a profile and groups their
 * containers by rule ID. Both CreateFoodQuantity overloads build output lines. All of these
 * resolve containers, products and categories through the shared AllProductContainers, AllProducts
 * and AllFoodCategories lists and the food rules service.
 */
namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
	using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
	using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
	using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
	using TALMEBEX.FoodRuleController.Interface.Services;
	using TALMEBEX.Infrastructure.Interface.BusinessEntities;
	using TALMEBEX.Infrastructure.Interface.WICExtensions;

	public partial class FoodBenefitsIssuanceBase
	{
		/// <summary>
		/// Returns true only when a saved ISSU issuance has a first-use date on or after
		/// CurrentPeriodIssuanceDate and the earliest such issuance was not created today. With no
		/// match it returns false. Example: period date the 1st, earliest match created yesterday
		/// gives true; if created today, false.
		/// </summary>
		protected bool AddExtraMonth(cParticipant part)
		{
			bool addMonth = true;
			DateTime firstDate = this.CurrentPeriodIssuanceDate;
			List<cParticipantEBTIssuance> issuances = part.cParticipantEBTIssuanceList
				.Cast<cParticipantEBTIssuance>()
				.Where(
					(issue) => !issue.isNew
						&& issue.EBTIssueTypeCd == "ISSU"
						&& issue.FirstUseDtAsSaved.HasValue
						&& issue.FirstUseDtAsSaved.Value.Date >= firstDate.Date
						&& issue.CreateDtAsSaved.HasValue)
				.OrderBy((issue) => issue.FirstUseDtAsSaved.Value.Date)
				.ToList<cParticipantEBTIssuance>();
			if (issuances.Count == 0)
			{
				addMonth = false;
			}
			else
			{
				cParticipantEBTIssuance firstIssued = issuances.FirstOrDefault();
				if (firstIssued != null)
				{
					// Compares against the local clock's date, so the result can change across
					// midnight.
					if (firstIssued.CreateDtAsSaved.Value.Date == DateTime.Now.Date)
					{
						addMonth = false;
					}
				}
			}
			return addMonth;
		}

		/// <summary>
		/// Returns whether anything should be issued for the period. The out flags say whether that
		/// is a reissue, whether it comes from a changed prescription (newReissue), and whether it
		/// is forced over an existing issuance. With no package the result is false.
		/// </summary>
		protected bool NeedsIssuingOrReissuing(cParticipant part, DateTime startDate, out cParticipantRX package, out cPProfileReadOnly profile, out bool needsReissuing, out bool newReissue, out bool forcedReissue, ClientList<DateTime> reissueDates = null, bool checkForAlerts = true)
		{
			bool shouldIssue = false;

			// Hidden participants still get evaluated, but no validation alerts are raised for
			// them.
			if (this.IsParticipantHidden(part))
			{
				checkForAlerts = false;
			}

			// Starts as true for auto-reload or a family change. It is later cleared for a first
			// issuance or a missing package. If profile validation fails, it keeps this starting
			// value.
			needsReissuing = this.AutoReload || this.HasFamilyChanged(startDate);
			newReissue = false;
			forcedReissue = false;

			DateTime lastDate;
			// GetIssuanceDates may move startDate by ref, so every lookup below uses the adjusted
			// date.
			this.GetIssuanceDates(ref startDate, out lastDate);
			cParticipantEBTIssuance existingIssuance = this.FindMostRecentIssuance(part, startDate);
			cParticipantEBTIssuance deletedIssuance = this.FindDeletedIssuance(part, startDate);
			package = this.FindNewPackage(part, lastDate);
			profile = null;
			if (package != null)
			{
				if (this.ValidateAndReturnProfile(startDate, part, package, out profile, checkForAlerts))
				{
					// With no saved issuance for the date this is a first issuance, so an earlier
					// auto-reload or family-change flag is dropped.
					if (existingIssuance == null)
					{
						shouldIssue = true;
						needsReissuing = false;
					}
					// Compare the prx IDs, if they're equal, there's nothing new to reissue.
					// If they're not, we need to reissue.
					if (existingIssuance != null && existingIssuance.PRx_ID != package.ID)
					{
						needsReissuing = true;
						newReissue = true;
					}
					else if (existingIssuance != null && deletedIssuance != null)
					{
						needsReissuing = true;
					}

					// Forced only when some issuance already exists. When there is none,
					// shouldIssue is already true and this is skipped.
					if (needsReissuing && !shouldIssue)
					{
						forcedReissue = true;
					}

					// Requested reissue dates are checked only when no other rule already decided,
					// and only on the date part of startDate.
					if (!shouldIssue && !needsReissuing && reissueDates != null)
					{
						needsReissuing = reissueDates.Contains(startDate.Date);
					}

					if (needsReissuing)
					{
						shouldIssue = true;
					}
				}
			}
			else if (!part.IsExclusivelyBreastfeedingInfantOrChild)
			{
				if (checkForAlerts)
				{
					this.Alerts.Error10214NoFoods(part, startDate);
				}

				needsReissuing = false;
			}

			return shouldIssue;
		}

		/// <summary>
		/// Returns null when the participant or the period's package is missing. Otherwise it
		/// either reuses the profile stored on the package or looks one up from type, breastfeeding
		/// level, special diet, multiples and age. toggleSpecialDiet inverts the package's
		/// special-diet flag for that lookup.
		/// </summary>
		protected cPProfileReadOnly GetParticipantProfileForPackage(cParticipant part, DateTime startDate, bool toggleSpecialDiet = false)
		{
			cPProfileReadOnly profile = null;
			DateTime lastDate;
			this.GetIssuanceDates(ref startDate, out lastDate);
			cParticipantRX package = this.FindNewPackage(part, lastDate);

			if (part != null && package != null)
			{
				string partTypeCode;
				DateTime refDt;
				byte? age = this.GetProfileAgeFromDate(part, startDate, lastDate, out refDt, out partTypeCode);

				bool useCurrentProfile = false;
				// if participant is not an infant or child, and if the package is unchanged
				// within the current period, use the current profile.

				bool notChildOrInfant = !partTypeCode.IsEqual("I") && !partTypeCode.IsEqual("C");
				// Participants other than infants and children keep their stored profile only if
				// the date is in the current period and their package did not change within it.
				if (notChildOrInfant && this.IsWithinCurrentPeriod(startDate))
				{
					if (!HasParticipantPackageChanged(part, startDate, lastDate))
					{
						useCurrentProfile = true;
					}
				}

				// A non-breastfeeding B participant with a certification termination keeps the
				// stored profile when any linked infant in the benefit family is over 6 months old
				// at the termination's effective date.
				if (partTypeCode == "B"
					&& part.GetBFLevel(refDt, startDate, lastDate) == "NOBF"
					&& part.CurrentCertificationTermination != null)
				{

					cCertificationTermination term = part.CurrentCertificationTermination;
					bool usingPartial = (from mem in this.CurrentBenefitFamily.cFamilyMemberList.Cast<cFamilyMember>()
										 from infant in mem.cParticipantList.Cast<cParticipant>()
										 where infant.MomPart_ID == part.ID
										 select new
										 {
											 mem = mem,
											 infant = infant
										 })
										 .Where((e) => e.infant.BirthDt != null && e.infant.CalculateAgeInMonths(e.infant.BirthDtDate.Value, term.EffectiveDtToUse.Date) > 6)
										 .Select((e) => e.infant).FirstOrDefault<cParticipant>() != null;
					if (usingPartial)
					{
						useCurrentProfile = true;
					}
				}

				if (useCurrentProfile)
				{
					// Without a stored profile ID, profile stays null and the lookup below runs
					// instead.
					if (package.PPro_ID.HasValue)
					{
						profile = this._foodRulesService.GetParticipantProfile(package.PPro_ID.Value);
					}
				}

				if (profile == null)
				{
					// Children get an empty breastfeeding level, multiples apply only to types P
					// and B, and age is passed only for infants and children.
					string bfLevel = partTypeCode != "C" ? part.GetBFLevel(refDt, startDate, lastDate) : String.Empty;
					bool multiples = (partTypeCode == "P" || partTypeCode == "B") ? part.Multiples : false;
					bool specialDiet = toggleSpecialDiet ? !package.SpecialDietIn : package.SpecialDietIn;

					profile = this._foodRulesService.GetParticipantProfile(
						partTypeCode,
						bfLevel,
						specialDiet,
						multiples,
						notChildOrInfant ? null : age);
				}
			}

			return profile;
		}

		/// <summary>
		/// Among saved issuances whose first-use date equals the given date, returns the most
		/// recently created one, or null if none.
		/// </summary>
		protected cParticipantEBTIssuance FindMostRecentIssuance(cParticipant part, DateTime firstDate)
		{
			return part.cParticipantEBTIssuanceList
				.Cast<cParticipantEBTIssuance>()
				.Where((issue) =>
				{
					return !issue.isNew && issue.FirstUseDtAsSaved.HasValue && issue.FirstUseDtAsSaved.Value.Date == firstDate.Date;
				})
				.OrderByDescending((issue) => issue.CreateDt)
				.FirstOrDefault<cParticipantEBTIssuance>();
		}

		/// <summary>
		/// Joins every container with every product and category, so the work grows with the
		/// product of the three list sizes. The first matching container in AllProductContainers
		/// order is returned, or null.
		/// </summary>
		protected cProdContainerReadOnly GetContainerFromCategory(short category, short subcategory)
		{
			return this.AllProductContainers
				.Cast<cProdContainerReadOnly>()
				.SelectMany((cont) => this.AllProducts.Cast<cProductReadOnly>(), (cont, prod) => new { cont = cont, prod = prod })
				.SelectMany((e) => this.AllFoodCategories.Cast<cFoodCategoryReadOnly>(), (e, foodCat) => new { e = e, foodCat = foodCat })
				.Where((e) => e.e.cont.Prod_ID == e.e.prod.ID
					&& e.e.prod.FC_ID == e.foodCat.ID
					&& e.foodCat.CategoryNr == category
					&& e.e.prod.SubCategoryNr == subcategory)
				.Select((e) => e.e.cont)
				.FirstOrDefault<cProdContainerReadOnly>();
		}


		/// <summary>
		/// Builds one FoodRuleDetail per food rule ID of the profile, valid at firstDate.
		/// Containers of a rule that cannot be resolved to a container and product are skipped, so
		/// a rule with none resolved gets no entry.
		/// </summary>
		protected Dictionary<Guid, FoodRuleDetail> CreateFoodDetailsForProfile(cParticipantRX package, cPProfileReadOnly profile, byte packageAmount, ClientList<cFIFoodItem> allFoodItems, DateTime firstDate)
		{
			Dictionary<Guid, FoodRuleDetail> foodDetails = new Dictionary<Guid, FoodRuleDetail>();
			bool isAllFormula = package.PkgIsAllFormula();
			bool useFallbackProfile = false;
			cPProfileReadOnly fallbackProfile = null;

			if (this.UseProfileFallback)
			{
				// Read whenever fallback mode is on, even if the package does not qualify below.
				byte age = (byte)package.AgeForProfileFallback.Item1;
				byte baseAge = (byte)package.AgeForProfileFallback.Item2;
				// Only all-formula special-diet infant packages at PART or NONE breastfeeding use
				// the fallback profile. It is looked up with the package's fallback ages and
				// multiples off. A null result reverts to the normal profile.
				if (isAllFormula
					&& package.SpecialDietIn
					&& profile.ParticipantTypeCd.IsEqual("I")
					&& (profile.BFLevelCd.IsEqual("PART") || profile.BFLevelCd.IsEqual("NONE")))
				{
					useFallbackProfile = true;
					fallbackProfile = this._foodRulesService.GetParticipantProfile(
						profile.ParticipantTypeCd,
						profile.BFLevelCd,
						package.SpecialDietIn,
						false,
						age,
						baseAge);
					if (fallbackProfile == null)
					{
						useFallbackProfile = false;
					}
				}
			}

			ClientList<cFoodRuleForProfile> foodRulesClientList;
			if (useFallbackProfile)
			{
				foodRulesClientList = this.FoodRuleService.GetFoodRulesForProfile(fallbackProfile.ID, firstDate);
			}
			else
			{
				foodRulesClientList = this.FoodRuleService.GetFoodRulesForProfile(profile.ID, firstDate);
			}

			foreach (cFoodRuleForProfile foodRule in foodRulesClientList)
			{
				foreach (cFoodInFoodRule foodInFoodRule in foodRule.cFoodInFoodRuleList)
				{
					cProdContainerReadOnly container = this.AllProductContainers.FindFirstInTheList("ID", foodInFoodRule.ContainerID);
					if (container != null)
					{
						cProductReadOnly product = this.FoodRuleService.GetProduct(container.Prod_ID);
						if (product != null)
						{
							decimal foodSizeInUnits = this.GetFoodSizeInUnits(foodRule, container);
							decimal nutritionalEq = this.GetNutritionalEq(foodRule, product);
							FoodRuleCategory category = this.GetCategoryForContainer(container, product, foodSizeInUnits, nutritionalEq);

							decimal currentQuantity = this.GetFoodRuleContstrait(foodRule, packageAmount);
							decimal quantity = this.AdjustQuantityForOddEven(currentQuantity, container, category.MultiplierForValidation, allFoodItems);

							// Later containers of the same rule add their category. They raise
							// MaxUnits only if odd/even adjustment pushed their quantity above
							// both the stored limit and the rule's constraint. Example: constraint
							// 4, first container 4, second adjusted to 5 gives MaxUnits 5.
							if (foodDetails.ContainsKey(foodRule.FoodRuleID))
							{
								FoodRuleDetail detail = foodDetails[foodRule.FoodRuleID];
								// If the odd even and other checks still make the quanity go higher, carry it over!
								if (quantity > detail.MaxUnits && quantity > currentQuantity)
								{
									detail.MaxUnits = quantity;
								}
								detail.AddCategory(category);
							}
							else
							{
								// The infant extra quantity is added once per rule, on its first
								// container. It is never added while fallback mode is on, even
								// when the fallback profile was not used.
								if (isAllFormula && !this.UseProfileFallback)
								{
									quantity = quantity + this.GetInfantExtraQuantity(profile, packageAmount);
								}

								FoodRuleDetail detail = new FoodRuleDetail(foodRule, quantity, category);
								foodDetails.Add(foodRule.FoodRuleID, detail);
							}
						}
					}
				}
			}

			return foodDetails;
		}

		/// <summary>
		/// Returns null for a null food, a quantity of zero or less, or a failed odd/even check.
		/// Only odd/even failures are collected into removedFood when a list is given.
		/// </summary>
		protected FIFoodQty CreateFoodQuantity(cFIFoodItem food, DateTime firstDate, Guid? newIssuanceID = null, ClientList<cFIFoodItem> removedFood = null)
		{
			FIFoodQty foodQty = null;
			bool okay = true;
			if (food == null)
			{
				okay = false;
			}
			else if (food.ItemQt <= decimal.Zero)
			{
				okay = false;
			}
			else
			{
				okay = this.CheckOddEven(food, firstDate);
				if (!okay && removedFood != null)
				{
					// Add food to list to alert to server
					removedFood.Add(food);
				}
			}

			if (okay)
			{
				foodQty = new FIFoodQty();

				foodQty.CategoryNr = food.CategoryNr;
				foodQty.SubCategoryNr = food.SubcategoryNr;
				foodQty.FoodCategoryID = food.FoodCategoryID;
				foodQty.ContainerID = food.ContainerID;
				foodQty.ContainerSizeDescription = this.GetContainerSizeDescription(food.ContainerID, false);
				foodQty.FIDescription = food.CatSubCategoryDisplayName;
				// Guid.Empty marks a line not yet tied to an issuance.
				foodQty.FoodInstrumentsID = (newIssuanceID.HasValue) ? newIssuanceID.Value : Guid.Empty;
				foodQty.UOMCd = food.UOMCd;
				foodQty.OddEvenCode = food.OddEvenCd;
				foodQty.DirectShipInd = food.DirectShipIn ?? false;
				foodQty.ItemQuantityDecimal = food.ItemQt > decimal.Zero ? food.ItemQt : decimal.Zero;

				cProdContainerReadOnly container = this.AllProductContainers.FindFirstInTheList("ID", food.ContainerID);
				if (container != null)
				{
					cProductReadOnly prod = this._foodRulesService.GetProduct(container.Prod_ID);
					if (prod != null)
					{
						foodQty.DecimalIssuanceCd = prod.DecimalBasedIssuanceCd;
					}
					// A container linked to an optional container also produces an OptionalFood
					// line with the same quantity and instrument ID.
					if (container.OPCon_ID.HasValue && foodQty.ItemQuantityDecimal > decimal.Zero)
					{
						cProdContainerReadOnly optionalPc = this.AllProductContainers.Find(cc => cc.ID == container.OPCon_ID.Value);
						if (optionalPc != null)
						{
							FIFoodQty optionalFIFoodItem = new FIFoodQty();
							optionalFIFoodItem.ItemQuantityDecimal = foodQty.ItemQuantityDecimal;
							optionalFIFoodItem.FIDescription = optionalPc.FIDc;
							optionalFIFoodItem.FoodInstrumentsID = foodQty.FoodInstrumentsID;
							optionalFIFoodItem.ContainerID = optionalPc.ID;
							foodQty.OptionalFood = optionalFIFoodItem;
						}
					}
				}
			}

			return foodQty;
		}

		/// <summary>
		/// Builds a line straight from an IssuanceItem. Category, container and product lookups
		/// that find nothing leave their fields at defaults instead of failing.
		/// </summary>
		protected FIFoodQty CreateFoodQuantity(IssuanceItem item, bool uniqueFoodInstramentID = false)
		{
			cFoodCategoryReadOnly foodCat = this.AllFoodCategories.Find(fc => fc.CategoryNr == (byte)item.Category);
			cProdContainerReadOnly cont = this.AllProductContainers.Find(pc => pc.ID == item.ContainerID);
			cProductReadOnly prod = cont != null ? this.AllProducts.Find(pr => pr.ID == cont.Prod_ID) : null;

			FIFoodQty foodQty = new FIFoodQty();
			foodQty.CategoryNr = (byte)item.Category;
			foodQty.SubCategoryNr = item.SubCategory;
			foodQty.ContainerID = item.ContainerID;
			foodQty.ContainerSizeDescription = item.SizeDescription;
			foodQty.FIDescription = item.CatSubCatDescription + " " + item.Description;
			// With uniqueFoodInstramentID each call gets a fresh Guid. Otherwise every line shares
			// Guid.Empty.
			foodQty.FoodInstrumentsID = (uniqueFoodInstramentID) ? Guid.NewGuid() : Guid.Empty;
			foodQty.DirectShipInd = item.DirectShipInd;
			foodQty.ItemQuantityDecimal = item.Quantity;

			if (foodCat != null)
			{
				foodQty.FoodCategoryID = foodCat.ID;
			}
			if (cont != null)
			{
				foodQty.UOMCd = cont.ContainerSizeCd;
			}
			if (prod != null)
			{
				foodQty.DecimalIssuanceCd = prod.DecimalBasedIssuanceCd;
			}
			return foodQty;
		}
	}
}
