/*
 * Builds the food items, participant age and type, and issuance periods used when issuing food
 * benefits, and turns several kinds of issued-food records into IssuanceItem objects. The methods
 * share instance state: AllFoodItems, AvailableParticipants, the product and category catalogs,
 * and the logLock used by logging. PopulateAndCombineFoodItems reads AllFoodItems through
 * GetProratedFoodItems and then appends to it, so its result depends on how often it has already
 * run. Period helpers such as GetIssuanceDates feed IssuanceDates into the ItemFrom conversion
 * methods. Eligibility checks are combined in IsParticipantUnavailable and used by
 * GetValidIssuanceDates.
 */
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Enumerations;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
    public partial class FoodBenefitsIssuanceBase
    {
        /// <summary>
        /// Returns null only when package is null. It first collects the existing AllFoodItems
        /// entries for the package's proration ID, then asks the package to build populated items.
        /// Those whose SRX_ID matches the ID are added to the result, and the rest go back into
        /// AllFoodItems. If the ID is null, nothing is added, and the result is the empty list from
        /// GetProratedFoodItems, sorted.
        /// </summary>
        private ClientList<cFIFoodItem> PopulateAndCombineFoodItems(byte prorationValue, cParticipantRX package)
        {
            ClientList<cFIFoodItem> list = null;
            if (package != null)
            {
                list = GetProratedFoodItems(prorationValue, package);
                ClientList<cFIFoodItem> populatedItems = package.PopulateFoodItemProdContainerFields(list, prorationValue, false);
                if (populatedItems != null)
                {
                    Guid? pkgID = GetProrationID(prorationValue, package);
                    if (pkgID.HasValue)
                    {
                        // Both queries partition populatedItems on the same ID. An item with no
                        // SRX_ID cannot match, so it always lands in AllFoodItems rather than in
                        // the result.
                        list.AddRange(from fi in populatedItems
                                      where fi.SRX_ID == pkgID.Value
                                      select fi);
                        AllFoodItems.AddRange(from fi in populatedItems
                                              where !fi.SRX_ID.HasValue || fi.SRX_ID.Value != pkgID.Value
                                              select fi);
                    }
                }
                list.Sort(package.CompareCategoryNrandSubCategoryNr);
            }
            return list;
        }

        /// <summary>
        /// Never returns null. The list stays empty when package is null or its selected ID is
        /// null; otherwise FindIntheList fills it with AllFoodItems entries whose "SRx_ID" equals
        /// the ID.
        /// </summary>
        private ClientList<cFIFoodItem> GetProratedFoodItems(byte prorationValue, cParticipantRX package)
        {
            ClientList<cFIFoodItem> list = new ClientList<cFIFoodItem>();
            if (package != null)
            {
                Guid? guid = GetProrationID(prorationValue, package);
                if (guid.HasValue)
                {
                    AllFoodItems.FindIntheList("SRx_ID", guid, list);
                }
            }
            return list;
        }

        /// <summary>
        /// Chooses which package ID a proration value refers to. Because the switch is on the
        /// decimal text of the byte, 1 and 2 select the first and second alternate IDs. Any other
        /// value, such as 0 or 12 (text "12"), falls to the default SRx_ID.
        /// </summary>
        private Guid? GetProrationID(byte prorationValue, cParticipantRX package)
        {
            Guid? guid = null;
            switch (prorationValue.ToString())
            {
                case "1":
                    guid = package.SRx1_ID;
                    break;

                case "2":
                    guid = package.SRX2_ID;
                    break;

                default:
                    guid = package.SRx_ID;
                    break;
            }
            return guid;
        }

        /// <summary>
        /// Appends one line to a per-day file named TALMEBEX_ plus the yyyyMMdd date, in a
        /// TALMEBEXLog folder under the user's application data. The folder is created on first
        /// use. The lock serializes writers that share logLock, so concurrent calls cannot
        /// interleave appends.
        /// </summary>
        protected void LogIt(string text)
        {
            lock (logLock)
            {
                // The time is read once so the file name and the line's timestamp come from the
                // same instant. Without this, a call just before midnight could write a timestamp
                // into the wrong day's file.
                DateTime time = DateTime.Now;
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALMEBEXLog");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string fileName = "TALMEBEX_" + time.ToString("yyyyMMdd") + ".log";
                string filePath = Path.Combine(path, fileName);
                // Each line reads threadId-HH:mm:ss:text; for example, thread 7 produces
                // "7-14:05:09:" followed by the text.
                string logLine = Thread.CurrentThread.ManagedThreadId.ToString() + "-" + time.ToString("HH:mm:ss") + ":" + text;
                File.AppendAllText(filePath, logLine + Environment.NewLine);
            }
        }

        /// <summary>
        /// False whenever either the most recent issuance before firstDate or the new package as of
        /// lastDate is missing. It returns true only when both exist and the issuance points to a
        /// different package.
        /// </summary>
        protected bool HasParticipantPackageChanged(cParticipant part, DateTime firstDate, DateTime lastDate)
        {
            cParticipantEBTIssuance issue = FindMostRecentIssuance(part, firstDate);
            cParticipantRX nrx = FindNewPackage(part, lastDate);
            return (((issue != null) && (nrx != null)) && (issue.PRx_ID != nrx.ID));
        }

        /// <summary>
        /// Returns the age in months at firstDate as a byte, and also sets the participant type
        /// code and the date from which that profile applies. The type is looked up at lastDate,
        /// unless firstDate is in the current period and the package has not changed. In that case
        /// the lookup uses the start of the certification in force when the latest issuance was
        /// created, or the current certification.
        /// </summary>
        protected byte? GetProfileAgeFromDate(cParticipant part, DateTime firstDate, DateTime lastDate, out DateTime effectiveDate, out string partTypeCd)
        {
            byte? profileAge = null;
            partTypeCd = string.Empty;
            effectiveDate = firstDate;
            DateTime typeLookupDate = lastDate;
            if (IsWithinCurrentPeriod(firstDate) && !HasParticipantPackageChanged(part, firstDate, lastDate))
            {
                cCertification certification = null;
                cParticipantEBTIssuance maxIssuance = FindMostRecentIssuance(part, firstDate);
                // An issuance without a creation date falls back to the current certification, not
                // to the one in force at issuance time.
                certification = (maxIssuance != null) && maxIssuance.CreateDt.HasValue ? part.CertificationAsOf(maxIssuance.CreateDt.Value.DateTime) : part.CurrentCertification;
                if (certification != null)
                {
                    typeLookupDate = certification.StartDt.DateTime;
                }
            }
            // If no type is found as of the lookup date, the current type is used. If neither
            // exists, partTypeCd stays empty.
            cParticipantType latestParticipantType = part.GetLatestParticipantType(typeLookupDate);
            if (latestParticipantType == null)
            {
                latestParticipantType = part.CurrentParticipantType;
            }
            if (latestParticipantType != null)
            {
                partTypeCd = latestParticipantType.ParticipantTypeCD.Trim();
            }
            // effectiveDate only ever moves later. RecordedDtDate is preferred when set. If it is
            // set but not later, the else branch still tries RecordedDt.Date.
            if (((latestParticipantType != null) && (latestParticipantType.RecordedDtDate != DateTime.MinValue)) && (latestParticipantType.RecordedDtDate > effectiveDate))
            {
                effectiveDate = latestParticipantType.RecordedDtDate;
            }
            else if ((latestParticipantType != null) && (latestParticipantType.RecordedDt.Date > effectiveDate))
            {
                effectiveDate = latestParticipantType.RecordedDt.Date;
            }
            // A negative age, meaning birth after firstDate, is treated as 0 months, and the
            // effective date is reset to today.
            int age = part.CalculateAgeInMonths(part.BirthDtDate, firstDate);
            if (age < 0)
            {
                age = 0;
                effectiveDate = DateTime.Now.Date;
            }
            // Ages above 255 months return null, although partTypeCd and effectiveDate are still
            // set. Example: 14 months with type "I" returns 14 with code "C", because 14 is at
            // least 12.
            if ((age <= byte.MaxValue) && (age >= 0))
            {
                profileAge = Convert.ToByte(age);
                if ((partTypeCd == "I") && (age >= 12))
                {
                    partTypeCd = "C";
                }
            }
            return profileAge;
        }

        /// <summary>
        /// Gathers the saved first-use dates of EBT issuances that fall on or after the current
        /// period's issuance date. Only members of the current income family are considered. A date
        /// is dropped if the participant is unavailable on it or if an equal entry is already
        /// listed, and the result is sorted ascending.
        /// </summary>
        protected List<IssuanceDates> GetValidIssuanceDates()
        {
            DateTime periodStartDateInCycle = CurrentPeriodIssuanceDate;
            List<IssuanceDates> list = new List<IssuanceDates>();
            foreach (cParticipant part in AvailableParticipants)
            {
                // Participants with no income family are skipped, and all participants are skipped
                // when there is no current income family.
                if ((part.CurrentParticipantIncFamily != null) && (CurrentIncomeFamily != null) && (part.CurrentParticipantIncFamily.IncF_ID == CurrentIncomeFamily.ID))
                {
                    foreach (cParticipantEBTIssuance issuance in part.cParticipantEBTIssuanceList)
                    {
                        DateTime? firstUseDtAsSaved;
                        if (issuance.FirstUseDtAsSaved.HasValue)
                        {
                            firstUseDtAsSaved = issuance.FirstUseDtAsSaved;
                            if (firstUseDtAsSaved.Value.Date >= periodStartDateInCycle)
                            {
                                IssuanceDates item = new IssuanceDates(issuance.FirstUseDtAsSaved.Value.Date, string.Empty);
                                if (!IsParticipantUnavailable(part, item.FirstDate) && !list.Contains(item))
                                {
                                    list.Add(item);
                                }
                            }
                        }
                    }
                }
            }
            return (from id in list
                    orderby id.FirstDate
                    select id).ToList<IssuanceDates>();
        }

        /// <summary>
        /// Returns null when the quantity is not positive and no override is given, when there is
        /// no container ID, or when the product lookup fails. An override wins even when it is
        /// zero, yielding an item with Quantity 0. Without periodDates, the period comes from the
        /// record's saved first-use and last-use dates.
        /// </summary>
        protected IssuanceItem ItemFromIssuedFood(cEBTIssuedFood food, IssuanceDates periodDates = null, decimal? newQuantity = null)
        {
            IssuanceItem item = null;
            if ((food.Quantity > decimal.Zero) || newQuantity.HasValue)
            {
                if (!food.PCon_ID.HasValue)
                {
                    return item;
                }
                string fidc;
                string decimalBasedIssuanceCd;
                string productSizeCD;
                short categoryNr;
                short subCategoryNr;
                if (!GetProductInfo(food.PCon_ID.Value, out fidc, out productSizeCD, out decimalBasedIssuanceCd, out categoryNr, out subCategoryNr))
                {
                    return item;
                }
                if (periodDates == null)
                {
                    periodDates = new IssuanceDates(food.FirstUseDtAsSaved.Date, food.LastUseDtAsSaved.Date, string.Empty, null);
                }
                item = new IssuanceItem(categoryNr, subCategoryNr, periodDates, food.PCon_ID.Value, fidc, productSizeCD, decimalBasedIssuanceCd) {
                    Quantity = newQuantity ?? food.Quantity,
                    DirectShipInd = food.DirectShipIn
                };
            }
            return item;
        }

        /// <summary>
        /// Same rules as ItemFromIssuedFood, but the caller must supply the period, and
        /// DirectShipInd is not copied.
        /// </summary>
        protected IssuanceItem ItemFromSFIFoodItem(cSFIFoodItem food, IssuanceDates periodDates, decimal? newQuantity = null)
        {
            IssuanceItem item = null;
            if ((food.ItemQt > decimal.Zero) || newQuantity.HasValue)
            {
                short categoryNr;
                short subCategoryNr;
                string fidc;
                string productSizeCD;
                string decimalBasedIssuanceCd;
                if (GetProductInfo(food.PCon_ID, out fidc, out productSizeCD, out decimalBasedIssuanceCd, out categoryNr, out subCategoryNr))
                {
                    item = new IssuanceItem(categoryNr, subCategoryNr, periodDates, food.PCon_ID, fidc, productSizeCD, decimalBasedIssuanceCd) { Quantity = newQuantity ?? food.ItemQt };
                }
            }
            return item;
        }

        /// <summary>
        /// Same rules as ItemFromIssuedFood. When periodDates is omitted, both saved use dates must
        /// have values, because .Value is read on them.
        /// </summary>
        protected IssuanceItem ItemFromParticipantIssuedFood(cParticipantEBTIssueFood food, IssuanceDates periodDates = null, decimal? newQuantity = null)
        {
            IssuanceItem item = null;
            if ((food.Quantity > decimal.Zero) || newQuantity.HasValue)
            {
                if (!food.PCon_ID.HasValue)
                {
                    return item;
                }
                string fidc;
                string decimalBasedIssuanceCd;
                string productSizeCD;
                short categoryNr;
                short subCategoryNr;
                if (!GetProductInfo(food.PCon_ID.Value, out fidc, out productSizeCD, out decimalBasedIssuanceCd, out categoryNr, out subCategoryNr))
                {
                    return item;
                }
                if (periodDates == null)
                {
                    periodDates = new IssuanceDates(food.FirstUseDtAsSaved.Value.Date, food.LastUseDtAsSaved.Value.Date, string.Empty, null);
                }
                item = new IssuanceItem(categoryNr, subCategoryNr, periodDates, food.PCon_ID.Value, fidc, productSizeCD, decimalBasedIssuanceCd) {
                    Quantity = newQuantity ?? food.Quantity,
                    DirectShipInd = food.DirectShipIn
                };
            }
            return item;
        }

        /// <summary>
        /// Without periodDates, only the period's end is computed, by GetIssuanceDates from the
        /// first-use date. The item still starts on the unadjusted first-use date. Example,
        /// non-calendar cycle: a first use on the 30th gives an end on the 27th of the next month,
        /// while the start stays the 30th.
        /// </summary>
        protected IssuanceItem ItemFromUndistributedFood(cEBTUndistributedFood food, IssuanceDates periodDates = null, decimal? newQuantity = null)
        {
            IssuanceItem item = null;
            if ((food.Quantity > decimal.Zero) || newQuantity.HasValue)
            {
                string fidc;
                string productSizeCD;
                string decimalBasedIssuanceCd;
                short categoryNr;
                short subCategoryNr;
                if (GetProductInfo(food.PCon_ID, out fidc, out productSizeCD, out decimalBasedIssuanceCd, out categoryNr, out subCategoryNr))
                {
                    if (periodDates == null)
                    {
                        DateTime date = food.FirstUseDtAsSaved.Date;
                        DateTime lastDate;
                        GetIssuanceDates(ref date, out lastDate, false);
                        periodDates = new IssuanceDates(food.FirstUseDtAsSaved.Date, lastDate, string.Empty, null);
                    }
                    item = new IssuanceItem(categoryNr, subCategoryNr, periodDates, food.PCon_ID, fidc, productSizeCD, decimalBasedIssuanceCd) { Quantity = newQuantity ?? food.Quantity };
                }
            }
            return item;
        }

        /// <summary>
        /// Finds a container whose product has subcategory subCat and whose product's food category
        /// has CategoryNr equal to cat. All three catalogs are cross-joined, and the first match in
        /// catalog order is taken. Returns null when nothing matches. Only the size description
        /// needs a further lookup.
        /// </summary>
        protected IssuanceItem ItemFromCatSubcat(short cat, short subCat, decimal qty, IssuanceDates period)
        {
            IssuanceItem item = null;
            var match = (from foodCat in AllFoodCategories.Cast<FoodRuleController.Interface.BusinessEntities.cFoodCategoryReadOnly>()
                         from cont in AllProductContainers.Cast<FoodRuleController.Interface.BusinessEntities.cProdContainerReadOnly>()
                         select new { foodCat, cont } into e
                         from prod in AllProducts.Cast<FoodRuleController.Interface.BusinessEntities.cProductReadOnly>()
                         select new { e, prod } into e
                         where ((e.prod.ID == e.e.cont.Prod_ID) && (e.e.foodCat.ID == e.prod.FC_ID)) && ((e.e.foodCat.CategoryNr == ((byte) cat)) && (e.prod.SubCategoryNr == subCat))
                         select new { e.e.cont, e.prod, e.e.foodCat }).FirstOrDefault();
            if (match != null)
            {
                Guid guid = match.cont.ID;
                string fidc = match.cont.FIDc;
                string containerSizeDescription = GetContainerSizeDescription(match.cont.ID, false);
                string decimalBasedIssuanceCd = match.prod.DecimalBasedIssuanceCd;
                item = new IssuanceItem(cat, subCat, period, guid, fidc, containerSizeDescription, decimalBasedIssuanceCd) {
                    Quantity = qty
                };
            }
            return item;
        }

        /// <summary>
        /// False when there is no earlier EBT issuance. Otherwise it is true as soon as any
        /// available participant has been terminated since that issuance's date, or has a
        /// qualifying member-change proration. It stops at the first such participant.
        /// </summary>
        protected bool HasFamilyChanged(DateTime firstDate)
        {
            bool familyChanged = false;
            cEBTIssuance issuance = FindLastEBTIssuance(firstDate, false, false);
            if (issuance != null)
            {
                DateTime lastIssueDate = issuance.IssueDtAsSaved.DateTime;
                foreach (cParticipant part in AvailableParticipants)
                {
                    bool isDeceased;
                    ProrationReason reason;
                    int daysProrated;
                    byte? packageAmt;
                    bool fullTransferForVOC;
                    // isDeceased comes from this call and is read in the member-change test below,
                    // which only runs for participants that are not terminated.
                    if (CheckIfTerminated(part, firstDate, lastIssueDate, out isDeceased))
                    {
                        familyChanged = true;
                        break;
                    }
                    reason = GetProrationInfo(part, firstDate, out daysProrated, out packageAmt, out fullTransferForVOC);
                    if ((reason == ProrationReason.FamilyMemberChanged) || (reason == ProrationReason.FamilyNewMember))
                    {
                        // A changed or new member only counts when not deceased
                        // and the package amount for the prorated days differs from that of the most
                        // recent issuance.
                        if (!isDeceased && packageAmt.HasValue && GetPackageAmount(daysProrated, firstDate) != packageAmt.Value)
                        {
                            familyChanged = true;
                            break;
                        }
                    }
                }
            }
            return familyChanged;
        }

        /// <summary>
        /// A participant is unavailable if terminated as of firstDate, if firstDate is not a valid
        /// issuance date for them, or if they are over the age limit on that date. The checks run
        /// in that order, and a later check runs only when the earlier ones passed.
        /// </summary>
        public bool IsParticipantUnavailable(cParticipant part, DateTime firstDate)
        {
            bool isDeceased;
            bool unavailable = CheckIfTerminated(part, firstDate, null, out isDeceased);
            if (!unavailable)
            {
                unavailable = !ValidateParticipantIssuanceDate(part, firstDate.Date, false);
            }
            if (!unavailable)
            {
                unavailable = part.get_IsOveraged(firstDate.Date);
            }
            return unavailable;
        }

        /// <summary>
        /// Returns null and changes nothing when issue is null or has no participant. Otherwise it
        /// has side effects on issue: it sets DerivedProfileID (Guid.Empty without a profile) and
        /// PackageName from the matching package. An empty or unmatched PRx_ID marks the issue with
        /// NO_CONVERTED_PACKAGE instead.
        /// </summary>
        protected cParticipantRX GetIssuedPackage(cParticipantEBTIssuance issue)
        {
            cParticipant participantReference = issue != null ? issue.ParticipantReference : null;
            cParticipantRX issuedPackage = null;
            if ((participantReference != null) && (issue != null))
            {
                if (issue.PRx_ID != Guid.Empty)
                {
                    issuedPackage = participantReference.cParticipantRXList.Find(rx => rx.ID == issue.PRx_ID);
                }
                if (issuedPackage != null)
                {
                    issue.DerivedProfileID = issuedPackage.PPro_ID.HasValue ? issuedPackage.PPro_ID.Value : Guid.Empty;
                    issue.PackageName = issuedPackage.Name;
                }
                else
                {
                    issue.PackageName = NO_CONVERTED_PACKAGE;
                }
            }
            return issuedPackage;
        }

        /// <summary>
        /// Normalizes firstDate in place and sets lastDate. nextCycle first moves it a month ahead.
        /// In calendar mode the period is the whole month containing firstDate. Otherwise it runs
        /// from firstDate to the day before the same day next month, so the 15th gives an end on
        /// the 14th of the next month.
        /// </summary>
        protected void GetIssuanceDates(ref DateTime firstDate, out DateTime lastDate, bool nextCycle = false)
        {
            if (nextCycle)
            {
                firstDate = firstDate.AddMonths(1);
            }
            if (SysParams.IsCalendarIssuanceCycle)
            {
                firstDate = new DateTime(firstDate.Year, firstDate.Month, 1);
                lastDate = new DateTime(firstDate.Year, firstDate.Month, DateTime.DaysInMonth(firstDate.Year, firstDate.Month));
            }
            else
            {
                // Days 29 to 31 are pulled back to 28, a day every month has. This keeps the start
                // day fixed from cycle to cycle. For example, the 31st becomes the 28th, ending on
                // the 27th of the next month.
                if (firstDate.Day > 28)
                {
                    firstDate = new DateTime(firstDate.Year, firstDate.Month, 28);
                }
                lastDate = firstDate.AddMonths(1).AddDays(-1.0);
            }
        }

        /// <summary>
        /// Builds issuance months for each participant that has any. Within each FIIssuanceMonths
        /// group, shorter lists are extended toward the group's latest period, one month at a time
        /// while the next month remains valid for that participant. Each list is then capped at
        /// four entries. The last element of each list is taken to be its latest period.
        /// </summary>
        protected Dictionary<cParticipant, ClientList<DateTime>> DetermineAllAvailableIssuancePeriods()
        {
            Dictionary<int, DateTime> latestPeriodByMonths = new Dictionary<int, DateTime>();
            Dictionary<cParticipant, ClientList<DateTime>> periodsByParticipant = new Dictionary<cParticipant, ClientList<DateTime>>();
            foreach (cParticipant part in AvailableParticipants)
            {
                ClientList<DateTime> availableIssuancePeriods = DetermineAvailableIssuancePeriods(part);
                if (availableIssuancePeriods.Count > 0)
                {
                    periodsByParticipant.Add(part, availableIssuancePeriods);
                    if (!latestPeriodByMonths.ContainsKey(part.FIIssuanceMonths))
                    {
                        latestPeriodByMonths.Add(part.FIIssuanceMonths, availableIssuancePeriods.Last<DateTime>());
                    }
                    // Keeps the maximum last period per group. A list whose last period is equal
                    // to or earlier than the current maximum leaves it unchanged.
                    if (latestPeriodByMonths[part.FIIssuanceMonths] < availableIssuancePeriods.Last<DateTime>())
                    {
                        latestPeriodByMonths[part.FIIssuanceMonths] = availableIssuancePeriods.Last<DateTime>();
                    }
                }
            }
            foreach (cParticipant part in periodsByParticipant.Keys)
            {
                ClientList<DateTime> periods = periodsByParticipant[part];
                DateTime latestPeriod = latestPeriodByMonths[part.FIIssuanceMonths];
                while (periods.Last<DateTime>() < latestPeriod)
                {
                    // The step is one month from the current last period, so it can overshoot
                    // latestPeriod when the days of month differ. For example, a last period on
                    // the 15th with a group latest on the 10th of the next month adds the 15th,
                    // and then the loop stops.
                    DateTime nextPeriod = periods.Last<DateTime>().Date.AddMonths(1);
                    if (!ValidateParticipantIssuanceDate(part, nextPeriod, false))
                    {
                        break;
                    }
                    periods.Add(nextPeriod);
                }
                // Trimming removes from the end, so the earliest four periods are kept and
                // extended months are the first to go.
                while (periods.Count > 4)
                {
                    periods.RemoveAt(periods.Count - 1);
                }
            }
            return periodsByParticipant;
        }
    }
}
