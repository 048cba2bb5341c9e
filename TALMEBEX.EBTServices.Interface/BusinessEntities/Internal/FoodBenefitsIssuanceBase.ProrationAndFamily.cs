/*
 * Provides the shared helpers that food-benefit issuance uses to validate a participant's food
 * package against its profile, size a package as a full or partial (one-third or two-thirds)
 * amount, pick the reason and day count for a prorated issuance, and adjust quantities for
 * odd/even-month items. Data comes from a clinic-services object (`_csService`) that holds the
 * benefit family, the current income family and the food items, and from food-rule lookups that
 * are loaded on first use and then kept. `CurrentIncomeFamily` keeps its own reference and the
 * service's in step. Dates are first passed by ref through `GetIssuanceDates`, and every later
 * check uses the value it leaves behind. Saving and loading the benefit family retry on exceptions
 * and return the last exception instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TALMEBEX.ClinicServicesDataModule.Interface;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.SystemParameterController.Interface.Services;
using TALMEBEX.SystemParameterController.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.Services;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;
using TALMEBEX.ClinicServicesDataModule.Interface.Enumerations;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.CodeController.Interface.Services;
using TALMEBEX.ProfileFallbackController.Interface.Services;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
    public partial class FoodBenefitsIssuanceBase
    {
        #region Protected Methods

        /// <summary>
        /// Returns null in any of these cases: the participant has no income-family link, the
        /// family is not found in the benefit family, the family has no current determination, or
        /// that determination is too old. Only the participant's first income-family link is
        /// consulted.
        /// </summary>
        private cIncomeDeterm GetCurrentIncomeDetermination(cParticipant part)
        {
            cIncomeDeterm retVal = null;
            if (part.cParticipantIncFamilyList.Count > 0)
            {
                cIncomeFamily tempIncomeFamily = this.CurrentBenefitFamily.GetIncomeFamily(part.cParticipantIncFamilyList[0].IncF_ID);
                if (tempIncomeFamily != null)
                {
                    retVal = tempIncomeFamily.CurrentIncomeDeterm;
                    if (retVal != null)
                    {
                        // The determination is dropped once recorded date plus IncomeMaxDays is
                        // before today. Example: recorded on the 1st with 30 max days, it is
                        // kept through the 31st and null after it.
                        if (retVal.RecordedDtToUse.Date.AddDays(SysParams.IncomeMaxDays) < DateTime.Now.Date)
                        {
                            retVal = null;
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns false if the package is not verified, no profile is found, or
        /// `VerifyFoodPackage` fails. The profile is null only when the package is unverified or no
        /// profile exists. Alerts are skipped for hidden participants. `IssuanceEffDate` is set
        /// even when validation fails.
        /// </summary>
        private bool ValidateAndReturnProfile(DateTime firstDate, cParticipant part, cParticipantRX package, out cPProfileReadOnly profile, bool checkForAlerts = true)
        {
            bool retVal = true;
            if (IsParticipantHidden(part)) checkForAlerts = false;
            profile = null;
            DateTime endDate;
            // `firstDate` is passed by ref, so the effective date, the profile lookup and the
            // alerts below all use whatever value `GetIssuanceDates` leaves in it, not the
            // caller's value.
            GetIssuanceDates(ref firstDate, out endDate, false);
            package.IssuanceEffDate = firstDate;

            //Check if Package is Verified
            if (!package.VerifiedIn)
            {
                if (checkForAlerts) Alerts.Error10201PackageNotVerified(part, firstDate);
                retVal = false;
            }
            else
            {
                profile = GetParticipantProfileForPackage(part, firstDate, false);
                if (profile == null)
                {
                    if (checkForAlerts) Alerts.Error4800NoProfile(part);
                    retVal = false;
                }
                else
                {
                    // Verification alerts go into a local list so they can be dropped entirely
                    // when `checkForAlerts` is false, and reworded by `AdjustAlerts` before they
                    // reach `CurrentAlerts`.
                    ClientList<Alert> tempAlerts = new ClientList<Alert>();
                    // (-1, -1) stays in place as the fallback age when the profile has no maximum
                    // age in months.
                    System.ValueTuple<int, int> fallbackAge = new System.ValueTuple<int, int>(-1, -1);
                    if (profile.MaxAgeMoNr.HasValue)
                    {
                        fallbackAge = _profileFallbackService.GetProfileFallback(profile.MaxAgeMoNr.Value);
                    }
                    package.AgeForProfileFallback = fallbackAge;

                    if (!package.VerifyFoodPackage(ref part, ref tempAlerts, profile, AvailableParticipants, this.UseProfileFallback, firstDate, endDate))
                    {
                        if (checkForAlerts)
                        {
                            AdjustAlerts(tempAlerts, part, package, firstDate);
                            this.Alerts.CurrentAlerts.AddRange(tempAlerts);
                        }
                        retVal = false;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Rewrites each alert in place. Surrounding spaces and trailing periods are trimmed, so
        /// "Too many items." becomes "Food Package 'P' - Too many items for &lt;formatted
        /// date&gt;." and the text ends in exactly one period. The title becomes the participant's
        /// label.
        /// </summary>
        private void AdjustAlerts(List<Alert> alerts, cParticipant part, cParticipantRX package, DateTime theDate)
        {
            foreach (Alert alert in alerts)
            {
                string tempAlertText = alert.Alert.Trim().TrimEnd(".".ToCharArray());
                alert.Title = part.FoodAlertParticipantLabel.ToString();
                alert.Alert = "Food Package '" + package.Name + "' - " + tempAlertText + " for " + this.Alerts.FormatDate(theDate) + ".";
            }
        }

        /// <summary>
        /// Returns null when the container or product is null, or when no food category matches.
        /// The first condition in the predicate does not depend on the category being tested, so a
        /// product that is not the container's product yields null. Null medical-food and
        /// cash-value flags count as false, and a missing bundle preference counts as 0.
        /// </summary>
        private FoodRuleCategory GetCategoryForContainer(cProdContainerReadOnly container, cProductReadOnly product, decimal sizeInUnits, decimal nutEqu)
        {
            FoodRuleCategory retVal = null;
            if (container != null && product != null)
            {
                cFoodCategoryReadOnly foodCat = this.AllFoodCategories.Cast<cFoodCategoryReadOnly>().Where(foodCategory =>
                    product.ID == container.Prod_ID && foodCategory.ID == product.FC_ID).FirstOrDefault();
                if (foodCat != null)
                {
                    short categoryNr = foodCat.CategoryNr;
                    short subcatNr = product.SubCategoryNr;
                    bool formulaIn = foodCat.FormulaIn;
                    bool medicalFoodIn = foodCat.MedicalFoodIn.HasValue ? foodCat.MedicalFoodIn.Value : false;
                    bool cashValueIn = foodCat.CashValueVoucherIn.HasValue ? foodCat.CashValueVoucherIn.Value : false;
                    int bundlePref = product.BundlePreferenceNr.HasValue ? product.BundlePreferenceNr.Value : 0;
                    string containerSize = GetContainerSizeDescription(container.ID, false);
                    retVal = new FoodRuleCategory(container, product, categoryNr, subcatNr, sizeInUnits, containerSize, nutEqu, bundlePref, formulaIn, medicalFoodIn, cashValueIn);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Extra infant formula is given only when both age bounds are set and the profile's range
        /// lies within 6 to 12 months. A BF level of "PART" or "NONE" selects the system parameter;
        /// any other code, including null, yields 0. Example: a parameter of 12 with a Partial1
        /// package gives 12 × 1/3 = 4.
        /// </summary>
        private decimal GetInfantExtraQuantity(cPProfileReadOnly profile, byte packageSize)
        {
            decimal retVal = 0M;
            decimal packageSizeMultiplier = GetPackageSizeMultiplier(packageSize);
            if (profile.MinAgeMoNr.HasValue && profile.MaxAgeMoNr.HasValue && profile.MinAgeMoNr.Value >= 6 && profile.MaxAgeMoNr.Value <= 12)
            {
                switch (profile.BFLevelCd)
	            {
                    case "PART": retVal = this.SysParams.InfantExtraOuncesFormulaPartBF * packageSizeMultiplier;
                        break;
                    case "NONE": retVal = this.SysParams.InfantExtraOuncesFormulaNoBF * packageSizeMultiplier;
                        break;                
    	        }
            }
            return retVal;
        }

        /// <summary>
        /// Partial1 maps to 1/3 and Partial2 to 2/3. Every other value, including Overridden, maps
        /// to 1. The decimal thirds are rounded values, so three Partial1 multipliers sum to
        /// slightly less than 1.
        /// </summary>
        private decimal GetPackageSizeMultiplier(byte packageSize)
        {
            decimal retVal = 1;
            switch ((PackageAmount)packageSize)
            {
                case PackageAmount.Partial1: retVal = 1M / 3M;
                    break;
                case PackageAmount.Partial2: retVal = 2M / 3M;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Only items for this container with an odd/even code are counted, matched after trimming
        /// and ignoring case; other codes are ignored. When both odd and even items exist, the
        /// quantity is raised by half their weighted difference. Example: quantity 10, odd items 4,
        /// even items 2, multiplier 1 gives 10 + |4 − 2| / 2 = 11. If only one kind exists, the
        /// quantity is returned unchanged.
        /// </summary>
        private decimal AdjustQuantityForOddEven(decimal quantity, cProdContainerReadOnly container, decimal multiplier, ClientList<cFIFoodItem> allFoodItems)
        {
            decimal tempRetVal = quantity;
            decimal evenSum = 0M;
            decimal oddSum = 0M;

            bool evenFound = false;
            bool oddFound = false;

            foreach (cFIFoodItem item in allFoodItems.FindAll(fi => fi.ContainerID == container.ID && fi.OddEvenCd != null))
            {
                switch (item.OddEvenCd.Trim().ToLower())
                {
                    case "odd":
                        oddSum += (item.ItemQt * multiplier);
                        oddFound = true;
                        break;
                    case "even":
                        evenSum += (item.ItemQt * multiplier);
                        evenFound = true;
                        break;
                }
            }

            if (oddFound && evenFound)
            {
                tempRetVal = quantity + (Math.Abs(oddSum - evenSum) / 2);
            }

            return tempRetVal;
        }

        /// <summary>
        /// Any package amount other than Partial1 or Partial2 uses the rule's maximum constraint,
        /// so Overridden counts as a full package.
        /// </summary>
        private decimal GetFoodRuleContstrait(cFoodRuleForProfile rule, byte packageSize)
        {
            decimal retVal = 0M;

            switch ((PackageAmount)packageSize)
            {
                case PackageAmount.Partial1:
                    retVal = rule.Partial1ConstraintNr;
                    break;
                case PackageAmount.Partial2:
                    retVal = rule.Partial2ConstraintNr;
                    break;
                default:
                    retVal = rule.MaxConstraintNr;
                    break;
            }

            return retVal;
        }

        private decimal GetFoodSizeInUnits(cFoodRuleForProfile rule, cProdContainerReadOnly container)
        {
            // A prepared size, when present, replaces the units-per-container count.
            return container.PreparedSizeNr.HasValue ? container.PreparedSizeNr.Value : container.UnitsPerContainerNr;
        }

        /// <summary>
        /// Defaults to 1 when the product has no food-rule link for this rule ID.
        /// </summary>
        private decimal GetNutritionalEq(cFoodRuleForProfile rule, cProductReadOnly product)
        {
            decimal retVal = 1M;
            cFRProdReadOnly fp = product.cFRProdReadOnlyList.Find(fp1 => fp1.FDR_ID == rule.FoodRuleID);
            if (fp != null)
            {
                retVal = fp.NutritionalEqNr;
            }
            return retVal;
        }

        private bool CheckOddEven(cFIFoodItem food, DateTime firstDate)
        {
            return CheckOddEven(food.OddEvenCd, firstDate);
        }

        /// <summary>
        /// The code must not be null, because `Trim` is called on it. "odd" passes only in odd
        /// months and "even" only in even months; any other code always passes. Example: a March
        /// `firstDate` (month 3) accepts "odd" and rejects "even".
        /// </summary>
        private bool CheckOddEven(string oddEvenCode, DateTime firstDate)
        {
            bool retVal = true;
            switch (oddEvenCode.Trim().ToLower())
            {
                case "odd":
                    retVal = ((firstDate.Month % 2) == 1);
                    break;
                case "even":
                    retVal = ((firstDate.Month % 2) == 0);
                    break;
            }
            return retVal;
        }

        private bool ValidateForIncomeFamily(cParticipant part)
        {
            // A participant with no current income-family link fails the check. Reading
            // `CurrentIncomeFamily` here can re-resolve the cached family and push it to the
            // service.
            return part.CurrentParticipantIncFamily != null && part.CurrentParticipantIncFamily.IncF_ID == this.CurrentIncomeFamily.ID;
        }

        /// <summary>
        /// `proratedDays` is the month length minus `days`. Example, 30-day month (cutoffs 11 and
        /// 21): days 25 gives 5, which is Overridden; days 15 gives 15, which is Partial2; days 5
        /// gives 25, which is Partial1. A `days` value of 0 or below gives at least the month
        /// length, which is always Partial1.
        /// </summary>
        private byte GetPackageAmount(int days, DateTime compareDate)
        {
            int firstCutoff;
            int secondCutoff;
            GetProrationCutoffDays(compareDate, out firstCutoff, out secondCutoff);
            int proratedDays = DateTime.DaysInMonth(compareDate.Year, compareDate.Month) - days;
            PackageAmount packageAmount = 0;
            if (proratedDays < firstCutoff)
            {
                packageAmount = PackageAmount.Overridden;
            }
            else if (proratedDays < secondCutoff)
            {
                packageAmount = PackageAmount.Partial2;
            }
            else
            {
                packageAmount = PackageAmount.Partial1;
            }
            return (byte)packageAmount;
        }

        private void GetProrationCutoffDays(DateTime compareDate, out int firstCuttoff, out int secondCuttoff)
        {
            // The cutoffs grow with the month length: February with 28 days gives 9 and 19, and a
            // 31-day month gives 12 and 22.
            int additionalDays = DateTime.DaysInMonth(compareDate.Year, compareDate.Month) - 28;
            firstCuttoff = 9 + additionalDays;
            secondCuttoff = firstCuttoff + 10;
        }

        private void GetIssuanceStatus(cParticipant part, DateTime startDate, out bool forNewIssue, out bool forReIssue, out bool forReload)
        {
            bool isComplete;
            bool isReIssue;
            bool reloadOverride;
            cParticipantRX dummyPackageDetail;
            cPProfileReadOnly tempProfile;

            // Only the flags are used; the package and profile outputs are discarded.
            bool requiresIssuance = NeedsIssuingOrReissuing(part, startDate, out dummyPackageDetail, out tempProfile, out isComplete, out isReIssue, out reloadOverride, null, false);
            // `forNewIssue` and `forReload` are never both true, because one needs `isComplete`
            // false and the other needs it true. `forReIssue` can be true alongside `forNewIssue`.
            forNewIssue = requiresIssuance && !isComplete;
            forReIssue = isReIssue;
            forReload = isComplete && !isReIssue;
        }

        /// <summary>
        /// If proration is not allowed, the method returns `Date1Not28Or31` with `daysProrated` set
        /// to -1 and both other outputs left at their defaults. Otherwise the checks below run in
        /// order, and each later match overwrites the reason and overage dates set by an earlier
        /// one. The effective priority is spanning voucher, then retrieval, then VOC, then
        /// certification expiration, then termination.
        /// </summary>
        private ProrationReason GetProrationInfo(cParticipant part, DateTime firstDate, out int daysProrated, out byte? origProrationAmount, out bool fullTransferForVOC)
        {
            ProrationReason prorationReason = ProrationReason.Date1Not28Or31;
            DateTime startOverageDate = DateTime.MinValue;
            DateTime endOverageDate = DateTime.MinValue;
            origProrationAmount = null;
            fullTransferForVOC = false;

            DateTime nextIssueDate;
            GetIssuanceDates(ref firstDate, out nextIssueDate, false);

            daysProrated = -1;
            if (this.SysParams.FIProrateAllowed)
            {
                cCertification cert = GetCertificationForParticipant(part, firstDate);
                cCertificationTermination certTerm = (cert != null ? cert.CurrentCertificationTerm : null);
                cApplication app = GetApplicationForParticipant(part, firstDate);
                cParticipantEBTIssuance issuance = part.CurrentEBTIssuance;
                cParticipantRetrieval recentRetrieval = part.RecentParticipantRetrieval;
                DateTime currentDate = DateTime.Now;

                //Certification Terminated between compDate and firstDate:
                if (certTerm != null)
                {
                    // Counts only terminations that take effect in the window from `firstDate`
                    // (inclusive) to `nextIssueDate` (exclusive) and have no reinstatement date.
                    if (certTerm.EffectiveDtToUse.Date >= firstDate.Date && certTerm.EffectiveDtToUse.Date < nextIssueDate.Date && certTerm.ReinstateDtToUse == null)
                    {
                        prorationReason = ProrationReason.CertTermination;
                        startOverageDate = firstDate;
                        endOverageDate = certTerm.EffectiveDtToUse.Date;
                    }
                }

                //Certification will Expire between compDate and firstDate
                if (cert != null)
                {
                    if (cert.CertificationEndDtToUse.Date >= firstDate.Date && cert.CertificationEndDtToUse.Date < nextIssueDate.Date)
                    {
                        prorationReason = ProrationReason.CertExpiration;
                        startOverageDate = firstDate;
                        endOverageDate = cert.CertificationEndDtToUse.Date;
                    }
                }

                //Check for VOC
                if (part.IsActiveStatus && this.SysParams.FIProrateTransfers && app != null && app.IsVOC)
                {
                    if (app.VOCBenefitStartDtToUse != null)
                    {
                        if (app.VOCBenefitEndDtToUse != null)
                        {
                            // Unlike the certification cases, the VOC overage runs from the VOC
                            // end date to the next issuance, not from `firstDate`.
                            if (app.VOCBenefitEndDtToUse.Value.Date >= firstDate.Date && app.VOCBenefitEndDtToUse.Value.Date < nextIssueDate.Date)
                            {
                                prorationReason = ProrationReason.VOC;
                                startOverageDate = app.VOCBenefitEndDtToUse.Value.Date;
                                endOverageDate = nextIssueDate;

                            }
                        }
                    }
                }

                //Food Prorate issuance for fractional issuance cycle if benefits are used before the issuance date.
                if (recentRetrieval != null && this.SysParams.IsRollingIssuanceCycle && issuance != null)
                {
                    if (issuance.FirstUseDtAsSaved != null)
                    {
                        if (part.LastFoodBenefitUseDate != null)
                        {
                            // Prorates only when first use was before `firstDate` and in a
                            // different month. The overage then counts from today to the next
                            // issuance.
                            if (issuance.FirstUseDtAsSaved.Value.Date < firstDate.Date)
                            {
                                if (issuance.FirstUseDtAsSaved.Value.Month != firstDate.Month)
                                {
                                    prorationReason = ProrationReason.RetrievalWithinIssuanceCycle;
                                    startOverageDate = currentDate.Date;
                                    endOverageDate = nextIssueDate;
                                }
                            }
                        }
                    }
                }

                // Prorate when the current issuance's use period spans into the issuance cycle.
                if (issuance != null && this.SysParams.IsRollingIssuanceCycle)
                {
                    if (issuance.FirstUseDtAsSaved != null && issuance.LastUseDtAsSaved != null)
                    {
                        // All of these must hold: first use fell on a different day of the month
                        // than `firstDate`, in the same month as `nextIssueDate`, before
                        // `firstDate`, and the last use is in a different month than `firstDate`.
                        if (issuance.FirstUseDtAsSaved.Value.Day != firstDate.Day)
                        {
                            if (issuance.FirstUseDtAsSaved.Value.Month == nextIssueDate.Month)
                            {
                                if (issuance.FirstUseDtAsSaved.Value.Date < firstDate.Date)
                                {
                                    if (issuance.LastUseDtAsSaved.Value.Month != firstDate.Month)
                                    {
                                        prorationReason = ProrationReason.VoucherSpansIssuanceCycle;
                                        startOverageDate = issuance.LastUseDtAsSaved.Value.Date;
                                        endOverageDate = nextIssueDate;
                                    }
                                }
                            }
                        }
                    }
                }

                // This flag is computed separately from the chosen reason, and is true only for a
                // first issuance after a VOC when transfers are not prorated.
                fullTransferForVOC = (app != null && app.IsVOC && IsFirstIssuance(part) && !this.SysParams.FIProrateTransfers);

                int daysTilIssuance;
                daysTilIssuance = DayDiff(currentDate, nextIssueDate);

                // With no reason found, 31 days is used. Otherwise the rounded-up overage length
                // is used. Example: the certification ends 10 days after `firstDate`, but the next
                // issuance is 7 days from now, so `daysProrated` becomes 7 and the reason becomes
                // `LessThanAMonth`.
                daysProrated = prorationReason == ProrationReason.Date1Not28Or31 ? 31 : DayDiff(startOverageDate, endOverageDate);
                if (daysTilIssuance < daysProrated)
                {
                    daysProrated = daysTilIssuance;
                    prorationReason = ProrationReason.LessThanAMonth;
                }
                // The proration code of the most recent issuance is returned so the caller can
                // compare it with the new amount; it stays null when there is no such issuance.
                cParticipantEBTIssuance mostRecentIssuance = FindMostRecentIssuance(part, firstDate);
                if (mostRecentIssuance != null)
                {
                    origProrationAmount = GetPackageAmount(mostRecentIssuance.ProrationCd);
                }
            }
            return prorationReason;

        }

        /// <summary>
        /// Whole days between the two times, rounding a positive fraction up: 2.25 days gives 3 and
        /// exactly 2.0 gives 2. A negative fraction is truncated toward zero, so -1.5 gives -1.
        /// </summary>
        private static int DayDiff(DateTime startDate, DateTime endDate)
        {
            double diff = (endDate.Subtract(startDate)).TotalDays;
            int retVal = (int)diff;
            if (diff > retVal) retVal += 1;
            return retVal;
        }
        #endregion

        #region Public Methods and Properties
        /// <summary>
        /// The parameter is read once per instance and then cached. A missing parameter means
        /// false; otherwise the result is whether its character value matches "YES" under
        /// `IsEqual`.
        /// </summary>
        public bool UseProfileFallback
        {
            get
            {
                if (!_useProfileFallback.HasValue)
                {
                    cSystemParameter param = _systemParmService.GetSystemParameter("Food.Profile.Fallback");
                    if (param != null)
                    {
                        _useProfileFallback = param.CharacterValue.IsEqual("YES");
                    }
                    else
                    {
                        _useProfileFallback = false;
                    }
                }
                return _useProfileFallback.Value;
            }
        }

        protected SystemParamHelper SysParams
        {
            get
            {
                return _sysParams;
            }
        }

        protected AlertHelper Alerts
        {
            get
            {
                return _alerts;
            }
        }

        protected SecurityHelper Security
        {
            get
            {
                return _csSecurity;
            }
        }

        public ClientList<Alert> CurrentAlerts
        {
            get { return this._alerts.CurrentAlerts; }
        }

        public bool HaveAlerts
        {
            get { return this.CurrentAlerts.Count > 0; }
        }

        public cBenefitFamily CurrentBenefitFamily
        {
            get
            {
                // Prefers the service's loaded family. Otherwise it falls back to the first family
                // in the local dataset entity, and returns null if neither exists.
                cBenefitFamily retVal = null;
                if (_csService.BenefitFamily != null)
                {
                    retVal = _csService.BenefitFamily;
                }
                else if (_benefitFamilyEntity != null)
                {
                    retVal = _benefitFamilyEntity.cBenefitFamilyList[0];
                }
                return retVal;
            }
        }

        public decimal CardNr
        {
            get { return _cardNr; }
            set { _cardNr = value; }
        }

        public cIncomeFamily CurrentIncomeFamily
        {
            get
            {
                Guid incFamilyID = Guid.Empty;
                // The cached family is re-resolved when it is empty, differs from the service's,
                // or either one is no longer in the benefit family's list. This getter needs
                // `CurrentBenefitFamily` to be non-null.
                if (_currentIncomeFamily == null || _currentIncomeFamily != _csService.CurrentIncomeFamily ||
                    !this.CurrentBenefitFamily.cIncomeFamilyList.Contains(_currentIncomeFamily) ||
                    !this.CurrentBenefitFamily.cIncomeFamilyList.Contains(_csService.CurrentIncomeFamily))
                {
                    // Resolution order: the service's family ID looked up in the benefit family,
                    // then a match on `CardNr`, then the first family in the list.
                    if (_csService.CurrentIncomeFamily != null) incFamilyID = _csService.CurrentIncomeFamily.ID;
                    if (incFamilyID != Guid.Empty)
                    {
                        _currentIncomeFamily = this.CurrentBenefitFamily.GetIncomeFamily(incFamilyID);
                    }
                    // A card number of 0 means no card lookup is tried.
                    if (_currentIncomeFamily == null && _cardNr != 0M)
                    {
                        _currentIncomeFamily = this.CurrentBenefitFamily.cIncomeFamilyList.FindFirstInTheList("CardNr", _cardNr);
                    }
                    if (_currentIncomeFamily == null && this.CurrentBenefitFamily.cIncomeFamilyList.Count > 0)
                    {
                        _currentIncomeFamily = this.CurrentBenefitFamily.cIncomeFamilyList[0];
                    }
                    // The result is pushed back to the service only when the service holds a
                    // benefit family, so later reads find the two references equal and skip
                    // re-resolving.
                    if (_currentIncomeFamily != null && _csService.BenefitFamily != null && _currentIncomeFamily != _csService.CurrentIncomeFamily)
                    {
                        _csService.CurrentIncomeFamily = _currentIncomeFamily;
                    }
                }
                return _currentIncomeFamily;
            }
            set
            {
                // Sets both the local cache and the service, so the getter's comparison holds
                // afterwards.
                _currentIncomeFamily = value;
                _csService.CurrentIncomeFamily = value;
            }
        }

        public cBenefitFamilyDatasetEntity BenefitFamilyEntity
        {
            get
            {
                return _benefitFamilyEntity;
            }
            set
            {
                _benefitFamilyEntity = value;
            }
        }

         public bool StructureErrorSaveTwice
        {
            get
            {
                return _structureErrorSaveTwice;
            }
             set
            {
                _structureErrorSaveTwice = value;
            }
        }

        protected ClientList<cProdContainerReadOnly> AllProductContainers
        {
            get
            {
                // Loaded from the food-rules service on first access and kept for the instance's
                // lifetime; the same pattern applies to products and food categories below.
                if (_productContainers == null) _productContainers = _foodRulesService.GetContainers(false, false);
                return _productContainers;
            }
        }

        protected ClientList<cProductReadOnly> AllProducts
        {
            get
            {
                if (_products == null) _products = _foodRulesService.GetProducts(false, true);
                return _products;
            }
        }

        protected ClientList<cFoodCategoryReadOnly> AllFoodCategories
        {
            get
            {
                if (_foodCategories == null) _foodCategories = _foodRulesService.GetFoodCategories(false, true);
                return _foodCategories;
            }
        }

        protected ClientList<cFIFoodItem> AllFoodItems
        {
            // Not cached: each access reads the service's current list.
            get { return _csService.FIFoodItems; }
        }

        protected ClientList<cSFIFoodItem> AllRemovedFoodItems
        {
            get { return _csService.SFIFoodItems; }
        }

        public cEBTCard CurrentActiveCard
        {
            get
            {
                cEBTCard retval = null;
                // All four card properties return null when no current income family resolves.
                if (CurrentIncomeFamily != null)
                {
                    retval = CurrentIncomeFamily.CurrentActiveCard;
                }
                return retval;
            }
        }

        public cEBTCard CurrentHotCard
        {
            get
            {
                cEBTCard retVal = null;
                if (CurrentIncomeFamily != null)
                {
                    retVal = CurrentIncomeFamily.CurrentHotCard;
                }
                return retVal;
            }
        }

        public cEBTCard MostRecentActiveCard
        {
            get
            {
                cEBTCard retVal = null;
                if (CurrentIncomeFamily != null)
                {
                    retVal = CurrentIncomeFamily.MostRecentActiveCard;
                }
                return retVal;
            }
        }

        public cEBTCard MostRecentHotCard
        {
            get
            {
                cEBTCard retVal = null;
                if (CurrentIncomeFamily != null)
                {
                    retVal = CurrentIncomeFamily.MostRecentHotCard;
                }
                return retVal;
            }
        }

        protected ClientList<cParticipant> AvailableParticipants
        {
            get
            {
                // Drops every participant whose current income-family link does not match
                // `CurrentIncomeFamily`.
                ClientList<cParticipant> tempList = this.CurrentBenefitFamily.AllParticipants;
                tempList.RemoveAll(part => { return !ValidateForIncomeFamily(part); });
                return tempList;
            }
        }

        protected bool IsParticipantHidden(cParticipant part)
        {
            bool retVal = false;
            // Only hides participants when a clinic service exists and it is not showing over-aged
            // and deceased participants. A null participant is never hidden.
            if (this.ClinicService != null && !this.ClinicService.ShowingOverAgeAndDeceased && part != null)
            {
                retVal = (part.IsOveraged || part.IsDeceased);
            }
            return retVal;
        }

        // retryCount defaults to 0. No retry assumed, but allow calling client to control retry.
        protected Exception SaveBenefitFamily(int retryCount = 0)
        {
            // Makes one attempt plus `retryCount` retries, sleeping one second before each retry.
            // Example: `retryCount` 2 gives up to 3 attempts and 2 sleeps. Returns null on success
            // or the last exception.
            Exception retVal;
            do
            {
                retVal = null;
                try
                {
                    // Once the service's dataset has been seen as null, `_entityisNull` stays true
                    // in this method, and later saves keep using the card-activities path.
                    if (_entityisNull == false && _csService.BenefitFamilyDatasetEntity == null)
                        _entityisNull = true;

                    if (_entityisNull == true)
                    {
                        // The local entity is handed to the service only when the service has
                        // none, so an existing service dataset is saved as it stands.
                        if (_csService.BenefitFamilyDatasetEntity == null)
                            _csService.NewBenefitFamilyDataSetEntity = this._benefitFamilyEntity;

                        _csService.SaveBenefitFamilyForCardActivities();

                        // The service dataset is kept after this save only when
                        // `StructureErrorSaveTwice` is set.
                        if (StructureErrorSaveTwice == false)
                            _csService.ClearBenefitFamilyDataset();
                    }
                    else
                    {
                        _csService.SaveBenefitFamily();
                        // Service messages after a save are joined one per line and thrown, which
                        // sends them through the same retry and return path as any other
                        // exception.
                        if (_csService.LastSaveServiceMessage)
                        {
                            string message = "";
                            foreach (string serviceMessage in _csService.BenefitFamilyDatasetEntity.cServiceMessages)
                            {
                                message = (message + serviceMessage + Environment.NewLine);
                            }
                            throw new Exception(message);
                        }

                    }
                }
                catch (Exception ex)
                {
                    retVal = ex;
                    if (retryCount > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    retryCount--;
                }
            } while (retVal != null && retryCount >= 0);

            // Do not want to save bad dataset for retry.
            if (retVal != null)
                BenefitFamilyChanged();

            return retVal;
        }

        protected void clearBenefitFamilyDatasetEntity()
        {
            // Clears the service dataset only when saves have been going through the
            // card-activities path.
            if (_entityisNull)
            {
                _csService.ClearBenefitFamilyDataset();
            }
        }

        // retryCount defaults to 0. No retry assumed, but allow calling client to control retry.
        protected Exception GetBenefitFamily(Guid benefitFamilyID, int retryCount = 0)
        {
            // Same retry pattern as `SaveBenefitFamily`: `retryCount` + 1 attempts, a one-second
            // pause before each retry, and null on success.
            Exception retVal;
            do
            {
                retVal = null;
                try
                {
                    _csService.GetBenefitFamily(benefitFamilyID);
                }
                catch (Exception ex)
                {
                    retVal = ex;
                    if (retryCount > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    retryCount--;
                }
            } while (retVal != null && retryCount >= 0);
            return retVal;
        }


        protected int CurrentPeriodIssuanceDay
        {
            get
            {
                // A calendar cycle always issues on day 1. Otherwise the family's floating day is
                // used, falling back to today's day when it is 0 or below.
                int issuanceDay = 0;
                if (this.SysParams.IsCalendarIssuanceCycle)
                {
                    issuanceDay = 1;
                }
                else
                {
                    issuanceDay = this.CurrentBenefitFamily.FamilyFloatingDayToUse;
                    if (issuanceDay <= 0) issuanceDay = DateTime.Now.Day;
                }
                return issuanceDay;
            }
        }

        protected bool IsWithinCurrentPeriod(DateTime testDate)
        {
            // The period end comes from `GetIssuanceDates`, which may also move `startDate`. Both
            // ends are inclusive, and times of day are ignored.
            DateTime startDate = this.CurrentPeriodIssuanceDate;
            DateTime endDate;
            GetIssuanceDates(ref startDate, out endDate, false);
            return (testDate.Date >= startDate.Date && testDate.Date <= endDate.Date);
        }

        public DateTime CurrentPeriodIssuanceDate
        {
            get
            {
                return CurrentPeriodIssuanceDateFromDate(DateTime.Now.Date);
            }
        }

        protected DateTime CurrentPeriodIssuanceDateFromDate(DateTime dateToUse)
        {
            // The issuance day must exist in the month of `dateToUse`; otherwise the `DateTime`
            // constructor throws `ArgumentOutOfRangeException`, for example for day 31 with an
            // April date.
            return new DateTime(dateToUse.Year, dateToUse.Month, this.CurrentPeriodIssuanceDay).Date;
        }
        #endregion
    }
}
