/*
 * Builds and checks EBT food-benefit issuances for each participant in the current benefit family,
 * and records what a pass changed. InitializeIssuances runs the pass in a fixed order: it clears
 * the flags and unsaved new issuances, refreshes the food items of saved issuances, can raise a
 * package-switching event, and then adds new, reissued or removal issuances. Each candidate period
 * passes through proration, participant checks, food-quantity checks, food-rule limits and a
 * transfer check before an issuance is created. A created issuance goes to the front of the
 * participant's issuance list, and the private flags record what was added, so callers can read
 * the results through the properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.ClinicServicesDataModule.Interface.Enumerations;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;
using Microsoft.Practices.CompositeUI.EventBroker;
using eEvent = TALMEBEX.Infrastructure.Interface.EventArgs<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<System.DateTime, bool>>>;

namespace TALMEBEX.EBTServices
{
    public class FoodBenefitsEBTService : FoodBenefitsIssuanceBase, IFoodBenefitsEBTService
    {
        #region Events

        /// <summary>
        /// Event member for OnPackageSwitchingOccurred.
        /// </summary>
        [EventPublication("PackageSwitchingOccurred", PublicationScope.Global)]
        public event EventHandler<eEvent> OnPackageSwitchingOccurred;

        #endregion

        #region Fields

        /// <summary>
        /// Set during AddNewIssuance or AddRemoIssuance and cleared by Reset. Each value therefore
        /// describes only the latest InitializeIssuances pass.
        /// </summary>
        private bool _hasNewBenefits;
        private bool _hasRemovedBenefits;
        private bool _hasReissuedBenefits;
        private bool _preCertifiedIssuanceCreated;
        private bool _hasForcedReissue;

        #endregion

        #region Methods

        /// <summary>
        /// Clears the base state and every result flag. InitializeIssuances calls it first, so
        /// flags from an earlier pass never carry over.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            _hasNewBenefits = false;
            _hasRemovedBenefits = false;
            _hasReissuedBenefits = false;
            _preCertifiedIssuanceCreated = false;
            _hasForcedReissue = false;
        }

        #endregion

        #region Properties

        public bool PreCertifiedIssuanceCreated
        {
            get { return _preCertifiedIssuanceCreated; }
        }

        public bool HasNewBenefits
        {
            get { return _hasNewBenefits; }
        }

        public bool HasRemovedBenefits
        {
            get { return _hasRemovedBenefits; }
        }

        /// <summary>
        /// Reissues are not counted separately here, because _hasReissuedBenefits is only ever set
        /// together with _hasNewBenefits.
        /// </summary>
        public bool HasChangedBenefits
        {
            get { return _hasNewBenefits || _hasRemovedBenefits; }
        }

        public bool HasReissuedBenefits
        {
            get { return _hasReissuedBenefits; }
        }

        public bool HasForcedReissue
        {
            get { return _hasForcedReissue; }
        }

        /// <summary>
        /// True as soon as one available participant passes AddExtraMonth. The loop stops at that
        /// first match, and the result is false when there are no available participants.
        /// </summary>
        public bool CanAddExtraMonth
        {
            get
            {
                var result = false;
                foreach (var participant in AvailableParticipants)
                {
                    if (AddExtraMonth(participant))
                    {
                        result = true;
                        break;
                    }
                }

                return result;
            }
        }

        #endregion

        #region IFoodBenefitsEBTService Specific

        /// <summary>
        /// The order matters. Existing issuances must be refreshed and the unsaved ones removed
        /// before package switching is checked or new issuances are added, so that the checks see
        /// only saved data. With noNewIssuances set, the call refreshes and may raise the event,
        /// but it adds nothing.
        /// </summary>
        public void InitializeIssuances(bool selectedOverride, bool selectedOriginal, bool noNewIssuances, bool packageSwitchCheck)
        {
            Reset();
            
            UpdateExistingIssuances();
            if(packageSwitchCheck)
                CheckForPackageSwitching();
            
            if (noNewIssuances == false)
                AddNewIssuances(selectedOverride, selectedOriginal);
        }

        /// <summary>
        /// Drops the unsaved, unissued issuances of every current participant. If no family is
        /// loaded, it does nothing.
        /// </summary>
        public void RemoveAllNewIssuances()
        {
            if (CurrentBenefitFamily != null)
            {
                foreach (var part in CurrentBenefitFamily.CurrentParticipants)
                {
                    RemoveNewIssuances(part);
                }
            }
        }
        
        #endregion

        #region Privates

        /// <summary>
        /// Merges all participants' candidate periods into one sorted list with no duplicates. A
        /// date is kept when NeedsIssuingOrReissuing reports that it needs issuing or is already
        /// reissued. The list is family-wide, so one participant's reissue date is passed to every
        /// participant's AddNewIssuance.
        /// </summary>
        private ClientList<DateTime> GetForcedReissueDates(Dictionary<cParticipant, ClientList<DateTime>> issuancePeriods)
        {
            var firstDates = new ClientList<DateTime>();
            foreach (var part in issuancePeriods.Keys)
            {
                foreach (var currFirstDate in issuancePeriods[part])
                {
                    cParticipantRX package;
                    cPProfileReadOnly profile;
                    bool isReissued;
                    bool newReissue;
                    bool isForcedReissue;
                    // Called with no reissue dates and false as the last argument, so this is a
                    // first pass that only gathers dates.
                    var needsIssueOrReissue = NeedsIssuingOrReissuing(part, currFirstDate, out package, out profile, out isReissued, out newReissue, out isForcedReissue, null, false);
                    if ((isReissued || needsIssueOrReissue) && !firstDates.Contains(currFirstDate))
                    {
                        firstDates.Add(currFirstDate);
                    }
                }
            }
            
            return new ClientList<DateTime>
                                (
                                    from dt in firstDates
                                    orderby dt
                                    select dt
                                );
        }
        
        /// <summary>
        /// Runs every check, not just the first one that fails, so each problem raises its own
        /// alert in one pass. It returns false if any check failed.
        /// </summary>
        protected bool ValidateParticipantForIssuance(cParticipant part, cParticipantRX package, DateTime firstDate, ProrationReason proReason, byte packageAmount)
        {
            var isValid = true;

            var currDate = DateTime.Now.Date;
            // An infant whose record does not allow an Rx becomes ineligible once today reaches
            // the issuance period that follows the sixth-month birthday.
            if(part.IsInfant && !part.isAllowedRxIn)
            {
                if(part.BirthDtDate.HasValue)
                {
                    var sixMonthPeriod = GetIssuancePeriodAsOfAge(part, 6);
                    if(currDate >= sixMonthPeriod)
                    {
                        Alerts.Error4827InfantBFDesc(part);
                        isValid = false;
                    }
                }
            }

            //10222: [Participant] cannot be issued. [Participant] does not qualify for Food Benefits for the period [Date - Date]
            if (proReason == ProrationReason.ONLYRESTR && packageAmount == 0)
            {
                Alerts.Error10222QualifyFoodBenefits(part, firstDate);
                isValid = false;
            }

            if (IsParticipantUnavailable(part, firstDate))
                isValid = false;

            if (part.cParticipantBenefitRestrictionList.Exists(pbr => pbr.NoFoodIn))
            {
                // The no-food restriction alert is raised only once for each participant, even
                // over repeated passes, but the participant is always marked invalid.
                if (!Alerts.ParticipantAlertExists(part, 10018))
                {
                    Alerts.Error10018NoFoodRestriction(part);
                }
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Finds the first issuance period that starts strictly after the date on which the
        /// participant reaches the given age. Example: issuance day 15, born on day 20, age 6. The
        /// sixth-month birthday falls on day 20 of the sixth month after birth, which is past day
        /// 15, so the result moves to day 15 of the seventh month. A baby born on day 10 would stay
        /// in the sixth month. With no birth date the result is DateTime.MinValue.
        /// CurrentPeriodIssuanceDay must exist in the target month, or the DateTime constructor
        /// throws.
        /// </summary>
        private DateTime GetIssuancePeriodAsOfAge(cParticipant part, int ageInMonths)
        {
            var issueDate = DateTime.MinValue;
            if(part.BirthDtDate.HasValue)
            {
                var infantAge = part.BirthDtDate.Value.Date.AddMonths(ageInMonths);
                issueDate = new DateTime(infantAge.Year, infantAge.Month, CurrentPeriodIssuanceDay);
                if(infantAge >= issueDate)
                {
                    issueDate = issueDate.AddMonths(1);
                }
            }

            return issueDate;
        }

        /// <summary>
        /// Maps the package amount to a one-character proration code. ONE gives "1", TWO gives "2",
        /// and any other value falls back to "F".
        /// </summary>
        private string GetProrationCode(byte packageAmount)
        {
            var prorationCd = "F";
            switch((PackageAmount)packageAmount)
            {
                case PackageAmount.ONE:
                    prorationCd = "1";
                    break;
                case PackageAmount.TWO:
                    prorationCd = "2";
                    break;
            }

            return prorationCd;
        }

        /// <summary>
        /// Keeps a running total in each matching FoodRuleDetail across all the food quantities, so
        /// several containers under one rule add up against the same MaxUnits. A food that matches
        /// several details adds to each of them. The details are changed in place, so they must be
        /// created fresh for each issuance.
        /// </summary>
        private bool ValidateFoodQuantitiesByFoodRuleDetails(ClientList<FIFoodQty> foodQtys, Dictionary<Guid, FoodRuleDetail> details,
                                                        cParticipant part, cParticipantRX package, DateTime firstDate, DateTime lastDate)
        {
            var isValid = true;

            foreach(var foodQty in foodQtys)
            {
                foreach(var detail in details.Values)
                {
                    if(detail.FoodCategoriesByContainer.ContainsKey(foodQty.ContainerID))
                    {
                        var fc = detail.FoodCategoriesByContainer[foodQty.ContainerID];
                        var multiplierForValidation = fc.MultiplierForValidation;
                        // Example: 3 items with a multiplier of 2.3333 give 6.9999, which rounds
                        // to 7.00 below and is then compared with MaxUnits.
                        var amount = foodQty.ItemQuantityDecimal*multiplierForValidation;
                        detail.Quantity = detail.Quantity + amount;
                        // Need to round the share size 2 digits (7 lbs vs. 7.04%) since rounding is done in the issue in Excel.
                        detail.Quantity = Math.Round(detail.Quantity, 2);

                        // The total is never reset, so later matching quantities are judged
                        // against the amount already added up and can also be flagged and alerted.
                        if(detail.Quantity > detail.MaxUnits)
                        {
                            foodQty.FoodRuleAmtExceeded = true;
                            
                            Alerts.Error10221MaxUnitsExceeded(part, package, detail,
                                fc, foodQty.FIDescription, firstDate, lastDate);
                            isValid = false;
                        }
                    }
                }
            }
            
            return isValid;
        }

        /// <summary>
        /// Rebuilds a saved issuance's food quantities from its package. The old list is replaced
        /// only when the combined food list is not empty, and items for which CreateFoodQuantity
        /// returns null are skipped.
        /// </summary>
        private void UpdateFoodItemsForIssuance(cParticipantEBTIssuance issuance)
        {
            if (issuance != null)
            {
                var package = GetIssuedPackage(issuance);
                if (package != null)
                {
                    ClientList<cFIFoodItem> allFoodItems = PopulateAndCombineFoodItems(issuance, package);
                    if (allFoodItems.Count > 0)
                    {
                        issuance.FoodItems.Clear();
                        foreach (var foodItem in allFoodItems)
                        {
                            var foodQty = CreateFoodQuantity(foodItem, issuance);
                            if (foodQty != null)
                                issuance.FoodItems.Add(foodQty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills all three out lists from GetFoodItemsForNewIssuance. It fails with alert 10214
        /// only when the result has no food quantities at all.
        /// </summary>
        private bool ValidateAndReturnFoodQuantities(DateTime firstDate, cParticipant part, cParticipantRX package, byte packageAmount,
                                                     out ClientList<FIFoodQty> foodQtys, out ClientList<cFIFoodItem> packageFoodItems, out ClientList<cFIFoodItem> removedFoodItems)
        {
            var isValid = true;
            
            foodQtys = GetFoodItemsForNewIssuance(firstDate, package, packageAmount, out packageFoodItems, out removedFoodItems);
            if (foodQtys.Count == 0)
            {
                Alerts.Error10214NoFoods(part, firstDate);
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// An issuance counts as available only if it has a saved first-use date that is no older
        /// than the archiving limit. Example: with a limit of 90 days, a first use 100 days ago is
        /// unavailable. A limit of 0 or less means no age limit applies.
        /// </summary>
        protected bool IsAvailableIssuance(cParticipantEBTIssuance issuance)
        {
            var isAvailable = true;
            if(issuance.FirstUseDtAsSaved.HasValue)
            {
                var transactionAge = (DateTime.Now.Date - issuance.FirstUseDtAsSaved.Value.Date).Days;
                if(SysParams.NumberofDaysBeforeArchivingEBTData > 0 && transactionAge > SysParams.NumberofDaysBeforeArchivingEBTData)
                    isAvailable = false;
            }
            else
                isAvailable = false;
            
            return isAvailable;
        }

        private bool PeriodNeedsTransfering(DateTime firstDate)
        {
            // Matches on exact DateTime equality, so the time part of firstDate has to agree with
            // the transfer date.
            return GetAllTransferDates().Exists(issd => issd.FirstDate == firstDate);
        }
        
        /// <summary>
        /// Issuing is blocked while any transfer is pending. For a period that needs a transfer, it
        /// is also blocked if the participant already has an issuance for that first-use date that
        /// was created before the latest hot-card time on the card. With no hot card, or no dated
        /// HOTC transaction on it, the result stays true.
        /// </summary>
        private bool CanParticipantBeIssued(cParticipant part, DateTime firstDate)
        {
            bool result = true;
            DateTime hotCardDt;

            if (AnyTransfersPending)
                // Not Allowed to Issue if there are any Transfers pending
                result = false;
            else if (PeriodNeedsTransfering(firstDate))
            {
                var latestHotCard = LatestHotCardWithFoodForDate(firstDate);
                if (latestHotCard != null)
                {
                    // Takes the newest dated HOTC transaction. The code is trimmed because it may
                    // be stored with padding.
                    var hotCardEvent = latestHotCard.cEBTCardTransactionList.Cast<cEBTCardTransaction>().Where(trans => trans.EBTTransactionTypeCd.Trim() == "HOTC" && trans.TransactionDtAsSaved.HasValue).OrderByDescending(trans => trans.TransactionDtAsSaved).FirstOrDefault();
                    if (hotCardEvent != null)
                    {
                        hotCardDt = hotCardEvent.TransactionDtAsSaved.Value.DateTime;

                        result = part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>().Where(issue =>
                                                                                                        {
                                                                                                            if (issue.CreateDtAsSaved.HasValue)
                                                                                                            {
                                                                                                                if (issue.FirstUseDtAsSaved.HasValue)
                                                                                                                {
                                                                                                                    if (issue.FirstUseDtAsSaved.Value.Date == firstDate.Date)
                                                                                                                    {
                                                                                                                        return (issue.CreateDtAsSaved.Value.DateTime < hotCardDt);
                                                                                                                    }
                                                                                                                }
                                                                                                            }

                                                                                                            return false;
                                                                                                        }).FirstOrDefault() == null;
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Every issuance created in this pass uses the same creation timestamp, so the issuances
        /// form one batch by CreateDt. GetRemovedIssuanceDates relies on such batches. For each
        /// participant, new issuances are added before the removals are worked out from that
        /// participant's candidate dates.
        /// </summary>
        private void AddNewIssuances(bool selectedOverride, bool selectedOriginal, bool autoReload = false)
        {
            var firstDates = DetermineAllAvailableIssuancePeriods();

            var forcedReissueDates = GetForcedReissueDates(firstDates);

            var issuanceDate = DateTimeOffset.Now.AddMinutes(1);

            foreach (var part in firstDates.Keys)
            {
                var partFirstDates = firstDates[part];

                foreach (var currFirstDate in partFirstDates)
                {
                    AddNewIssuance(currFirstDate, part, forcedReissueDates, issuanceDate, selectedOverride, selectedOriginal);
                }

                foreach (var remFirstDate in GetRemovedIssuanceDates(part, partFirstDates))
                {
                    AddRemoIssuance(remFirstDate, part, issuanceDate);
                }
            }
        }

        /// <summary>
        /// Finds the periods that the newest saved batch of issuances covered, that are in the
        /// current period or later, and that are no longer candidates. Example: if the last batch
        /// covered months A, B and C and the candidates are now A and B, then C is returned, unless
        /// C's newest issuance is already a REMO.
        /// </summary>
        private ClientList<DateTime> GetRemovedIssuanceDates(cParticipant part, ClientList<DateTime> firstDates)
        {
            var currentPeriod = CurrentPeriodIssuanceDate;
            var removed = new ClientList<DateTime>();
                
            cParticipantEBTIssuance thisIssue;
            
            List<DateTime> dts;

            // Finds the creation time of the newest saved issuance that is not a removal. If there
            // is none, the default DateTime.MinValue means nothing is removed.
            var createDt = (from issue in part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>()
                            where issue.CreateDt.HasValue && !issue.isNew && !issue.EBTIssueTypeCd.IsEqual("REMO")
                            orderby issue.CreateDt descending
                            select issue.CreateDt.Value.DateTime).FirstOrDefault();

            if (createDt != DateTime.MinValue)
            {
                dts = (from issue in part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>()
                       where issue.CreateDt.HasValue && issue.CreateDt.Value.DateTime == createDt &&
                            issue.FirstUseDtAsSaved.HasValue && issue.FirstUseDtAsSaved.Value.Date >= currentPeriod
                       orderby issue.FirstUseDtAsSaved.Value
                       select issue.FirstUseDtAsSaved.Value.Date).Distinct().ToList().Except(firstDates).ToList();

                // Loops over a copy so that dates can be taken out of dts during the loop.
                foreach (var currFirstDate in dts.ToList())
                {
                    thisIssue = (from issue in part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>()
                                 where issue.FirstUseDtAsSaved.HasValue && issue.FirstUseDtAsSaved.Value.Date == currFirstDate.Date
                                 orderby issue.CreateDt descending
                                 select issue).FirstOrDefault();

                    if (thisIssue != null && thisIssue.EBTIssueTypeCd.IsEqual("REMO"))
                    {
                        dts.Remove(currFirstDate);
                    }
                }

                removed = new ClientList<DateTime>(dts);
            }

            return removed;
        }

        /// <summary>
        /// Records a removal by cloning the most recent issuance for the period. The clone gets a
        /// new ID, the REMO type and this pass's timestamp. It keeps the package, proration code
        /// and profile, and it links back to the clone's source as the original.
        /// </summary>
        private void AddRemoIssuance(DateTime startDate, cParticipant part, DateTimeOffset issueDate)
        {
            var firstDate = startDate;
            var lastDate = default(DateTime);
            GetIssuanceDates(ref firstDate, out lastDate, false);

            var prevIssuance = FindMostRecentIssuance(part, firstDate);

            var newIssuance = prevIssuance.CloneMe();

            newIssuance.ID = Guid.NewGuid();
            newIssuance.InsertDt = DateTime.Now.Date;
            newIssuance.ModifiedDate = newIssuance.InsertDt.ToString();
            newIssuance.NewPackage = false;
            newIssuance.EBTIssueTypeCd = "REMO";
            newIssuance.Part_ID = part.ID;
            newIssuance.ParticipantReference = part;
            newIssuance.DerivedProfileID = prevIssuance.DerivedProfileID;
            newIssuance.CreateDt = issueDate;
            newIssuance.CreateDtAsSaved = issueDate;
            newIssuance.CreateDtDate = issueDate.Date;
            newIssuance.PackageName = prevIssuance.PackageName;
            newIssuance.ProrationCd = prevIssuance.ProrationCd;
            newIssuance.OriginalIssuanceReference = prevIssuance;

            part.cParticipantEBTIssuanceList.Insert(0, newIssuance);

            _hasRemovedBenefits = true;
        }

        /// <summary>
        /// The full issuance pipeline for one period: first the need and reissue check, then
        /// proration, then participant checks, then food quantities, then food-rule limits, and
        /// last the transfer check. A failure at any step skips the period. Only the transfer
        /// failure raises an alert directly in this method.
        /// </summary>
        private void AddNewIssuance(DateTime startDate, cParticipant part, ClientList<DateTime> reissueDates, DateTimeOffset issuanceDate, bool overrideSelected = false, bool overrideOriginal = false)
        {
            var firstDate = startDate;
            var lastDate = default(DateTime);
            // firstDate is changed here, and the later steps use this changed value. The need
            // check below still receives the original startDate.
            GetIssuanceDates(ref firstDate, out lastDate, false);
            
            cParticipantRX package;
            cPProfileReadOnly profile;
            bool isReissued;
            bool newReissue;
            bool isForcedReissue;

            if (NeedsIssuingOrReissuing(part, startDate, out package, out profile, out isReissued, out newReissue, out isForcedReissue, reissueDates, true))
            {
                byte packageAmount;
                var proReason = GetProrationReasonAndValue(part, firstDate, out packageAmount, overrideSelected, overrideOriginal);
                if (ValidateParticipantForIssuance(part, package, firstDate, proReason, packageAmount))
                {
                    ClientList<cFIFoodItem> packageFoodItems;
                    ClientList<cFIFoodItem> removedFoodItems;
                    ClientList<FIFoodQty> foodQtys;
                    if (ValidateAndReturnFoodQuantities(firstDate, part, package, packageAmount, out foodQtys, out packageFoodItems, out removedFoodItems))
                    {
                        ClientList<cFIFoodItem> allFoodItems = new ClientList<cFIFoodItem>();
                        allFoodItems.AddRange(packageFoodItems);
                        allFoodItems.AddRange(removedFoodItems);
                        Dictionary<Guid, FoodRuleDetail> foodRuleDetails = CreateFoodDetailsForProfile(package, profile, packageAmount, allFoodItems, firstDate);
                        if (ValidateFoodQuantitiesByFoodRuleDetails(foodQtys, foodRuleDetails, part, package, firstDate, lastDate))
                        {
                            if (!CanParticipantBeIssued(part, firstDate))
                            {
                                Alerts.Error10126PendingTransfers(part, startDate);
                                return;
                            }

                            // The state food item ID is taken from the first package food item.
                            var statefiID = packageFoodItems[0].SFI_ID;
                            var newIssuance = CreateNewIssuance(part, profile, package, foodQtys, firstDate, lastDate, issuanceDate, isReissued, newReissue, packageAmount, statefiID);
                            // Inserting at index 0 puts the new issuance at the front of the
                            // participant's list.
                            part.cParticipantEBTIssuanceList.Insert(0, newIssuance);
                            _hasNewBenefits = true;

                            if (isReissued)
                                _hasReissuedBenefits = true;

                            if(part.IsPreCertifiedApplicationType)
                                _preCertifiedIssuanceCreated = true;

                            if (isForcedReissue)
                                _hasForcedReissue = true;
                        }
                    }
                }
            }
        }
	    
        /// <summary>
        /// Builds an unsaved issuance. Each date is stored in its raw, saved and date-only forms,
        /// and the issue-type code comes from the reissue flags. FoodItems must be assigned before
        /// CreateParticipantEBTIssueFoods, because that method builds its rows from them. A
        /// new-package reissue is linked to the most recent issuance for the same period.
        /// </summary>
        private cParticipantEBTIssuance CreateNewIssuance(cParticipant part, cPProfileReadOnly profile, cParticipantRX package, ClientList<FIFoodQty> foodQtys,
                                                          DateTime firstDate, DateTime lastDate, DateTimeOffset issueDate, bool isReissue, bool newReissue, byte packageAmount, Guid statefiID)
        {
            var issue = new cParticipantEBTIssuance();
            issue.ID = Guid.NewGuid();
            issue.InsertDt = DateTime.Now.Date;
            issue.ModifiedDate = issue.InsertDt.ToString();
            issue.FirstUseDt = firstDate;
            issue.FirstUseDtAsSaved = firstDate;
            issue.FirstUseDtDate = firstDate.Date;
            issue.LastUseDt = lastDate;
            issue.LastUseDtAsSaved = lastDate;
            issue.LastUseDtDate = lastDate.Date;
            issue.SFI_ID = statefiID;
            issue.Cln_ID = CurrentBenefitFamily.CurrentFamilyClinic.Cln_ID;
            issue.NewPackage = newReissue;
            issue.EBTIssueTypeCd = GetEBTIssueTypeCode(isReissue, newReissue);
            issue.Part_ID = part.ID;
            issue.ParticipantReference = part;
            issue.DerivedProfileID = profile.ID;
            issue.CreateDt = issueDate;
            issue.CreateDtAsSaved = issueDate;
            issue.CreateDtDate = issueDate.Date;
            issue.PRx_ID = package.ID;
            issue.PackageName = package.Name;
            issue.ProrationCd = GetProrationCode(packageAmount);

            issue.FoodItems = foodQtys;
            CreateParticipantEBTIssueFoods(issue);

            if (newReissue)
                issue.OriginalIssuanceReference = FindMostRecentIssuance(part, firstDate);

            return issue;
        }

        /// <summary>
        /// Replaces the issue-food rows with one row for each food quantity. Each row copies the
        /// container, the quantity, the direct-ship flag and the issuance's use dates.
        /// </summary>
        private void CreateParticipantEBTIssueFoods(cParticipantEBTIssuance issue)
        {
            issue.cParticipantEBTIssueFoodList.Clear();
            foreach (FIFoodQty foodQty in issue.FoodItems)
            {
                cParticipantEBTIssueFood food = new cParticipantEBTIssueFood();
                food.ID = Guid.NewGuid();
                food.PCon_ID = foodQty.ContainerID;
                food.PEBTI_ID = issue.ID;
                food.FirstUseDt = issue.FirstUseDt;
                food.FirstUseDtAsSaved = issue.FirstUseDtAsSaved;
                food.FirstUseDtDate = issue.FirstUseDtDate;
                food.LastUseDt = issue.LastUseDt;
                food.LastUseDtAsSaved = issue.LastUseDtAsSaved;
                food.LastUseDtDate = issue.LastUseDtDate;
                food.DirectShipIn = foodQty.DirectShipInd;
                food.Quantity = foodQty.ItemQuantityDecimal;
                issue.cParticipantEBTIssueFoodList.Add(food);
            }
        }

        /// <summary>
        /// Gives REIS for a reissue with a new package, RELO for a reissue without one, and ISSU
        /// otherwise. newReissue is ignored when isReissue is false.
        /// </summary>
        private string GetEBTIssueTypeCode(bool isReissue, bool isNewReissue)
        {
            var issueTypeCd = "";
            if (isReissue)
            {
                if (isNewReissue)
                    issueTypeCd = "REIS";
                else
                    issueTypeCd = "RELO";
            }
            else
                issueTypeCd = "ISSU";

            return issueTypeCd;
        }

        private void UpdateExistingIssuances()
        {
            //Remove all new issuance to ensure a fresh check of existing issuances is performed
            //Only non-issued issuances are being removed
            RemoveAllNewIssuances(); 

            // Only available issuances are refreshed, so those without a first-use date or past
            // the archive age keep their food items.
            foreach(var part in CurrentBenefitFamily.CurrentParticipants)
            {
                foreach (cParticipantEBTIssuance issuance in part.cParticipantEBTIssuanceList)
                {
                    if (IsAvailableIssuance(issuance))
                        UpdateFoodItemsForIssuance(issuance);
                }
            }
        }
        
        /// <summary>
        /// Issuances that are already issued stay, even when they are new.
        /// </summary>
        private void RemoveNewIssuances(cParticipant part)
        {
            if (part != null)
                part.cParticipantEBTIssuanceList.RemoveAll(issue => issue.isNew && !issue.Issued);
        }
        
        /// <summary>
        /// Runs only for users with more than no access to food packages. CanAddExtraMonth is
        /// evaluated once and passed to CreateParticipantRxs. The event is published globally, and
        /// only when the returned dictionary has entries.
        /// </summary>
        private void CheckForPackageSwitching()
        {
            if (Security.FoodPackagePermissionLevel(SecurityLevel.slExecute) != Level.NOACCESS)
            {
                var dict = ClinicService.CreateParticipantRxs(CanAddExtraMonth);
                if (dict != null && dict.Count > 0)
                    OnPackageSwitchingOccurred?.Invoke(this, new eEvent(dict));
            }
        }

        #endregion
    }
}
