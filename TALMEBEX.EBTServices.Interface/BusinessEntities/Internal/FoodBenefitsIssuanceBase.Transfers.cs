namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
    #region Using Directives

    using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
    using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
    using TALMEBEX.ClinicServicesDataModule.Interface.Enumerations;
    using TALMEBEX.CodeController.Interface.BusinessEntities;
    using TALMEBEX.CodeController.Interface.CodeNames;
    using TALMEBEX.CodeController.Interface.Services;
    using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
    using TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers;
    using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
    using TALMEBEX.FoodRuleController.Interface.Services;
    using TALMEBEX.Infrastructure.Interface.BusinessEntities;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    #endregion Using Directives

    public partial class FoodBenefitsIssuanceBase
    {
        #region Methods

        /// <summary>
        /// Creates the food quantity.
        /// </summary>
        /// <param name="food">The food.</param>
        /// <param name="issuance">The issuance.</param>
        /// <returns></returns>
        protected FIFoodQty CreateFoodQuantity(cFIFoodItem food, cParticipantEBTIssuance issuance)
        {
            FIFoodQty newQty = null;
            // No quantity is built for an issuance without a first use date; callers must handle a
            // null result.
            if (issuance.FirstUseDtDate != null)
            {
                newQty = CreateFoodQuantity(food, (DateTime)issuance.FirstUseDtDate, issuance.ID, null);
            }

            return newQty;
        }

        /// <summary>
        /// Gets the container size description.
        /// </summary>
        /// <param name="contID">The cont ID.</param>
        /// <param name="useCode">if set to <c>true</c> [use code].</param>
        /// <returns></returns>
        protected string GetContainerSizeDescription(Guid contID, bool useCode = false)
        {
            // find the container
            string containerSizeCd = string.Empty;
            // AllProductContainers is searched by ID; an unknown ID gives an empty string
            // whichever description is asked for.
            var container = AllProductContainers.Find(delegate(cProdContainerReadOnly pc) { return pc.ID == contID; });

            // see if we have it in there yet
            if (null != container)
            {
                string contSizeCD = container.ContainerSizeCd;
                if (useCode)
                {
                    // Holy Code, Batman!, Jira #1864, if the cash value vouchers code is selected, 4 $ signs will be returned
                    containerSizeCd = contSizeCD.Trim();
                    var prod = FoodRuleService.GetProduct(container.Prod_ID);
                    if (null != prod)
                    {
                        // The prod.ID == container.Prod_ID term only compares the product to its
                        // own lookup key; the match that matters is on the food category ID.
                        var foodCat = AllFoodCategories.Cast<cFoodCategoryReadOnly>().Where(fc => prod.ID == container.Prod_ID && fc.ID == prod.FC_ID).FirstOrDefault();

                        // see if we found the food category
                        if (null != foodCat)
                        {
                            if (foodCat.CashValueVoucherIn.HasValue)
                            {
                                // if this product was defined as cash value vouched out - just return 4 $ signs - something not possible with the current data value
                                if (foodCat.CashValueVoucherIn.Value)
                                {
                                    // "$$$$" marks a cash value voucher category in place of the
                                    // size code; it is a value the stored size codes cannot hold.
                                    containerSizeCd = "$$$$";
                                }
                            }
                        }
                    }
                }
                else
                {
                    // get the list of size codes and then find the one we want
                    cCodeType ct = _codeService.GetCodeList((int)CodeType.ProdContainerSize, false);
                    if (null != ct)
                    {
                        //see if we can find it in the list of codes
                        var code = ct.cCodeList.Find(delegate(cCode cc) { return cc.AssignedCd == contSizeCD; });
                        if (null != code)
                        {
                            containerSizeCd = code.LongDc;
                        }
                    }
                }
            }

            return containerSizeCd;
        }

        protected List<cCode> GetCodeList(CodeType codeType)
        {
            List<cCode> codeList = new List<cCode>();

            cCodeType ct = CodeService.GetCodeList((int)codeType, false);

            if (ct != null)
            {
                codeList.AddRange(ct.cCodeList);
            }

            return codeList;
        }

        /// <summary>
        /// Gets the package amount.
        /// </summary>
        /// <param name="prorationCd">The proration cd.</param>
        /// <returns></returns>
        protected byte GetPackageAmount(string prorationCd)
        {
            PackageAmount packageAmount;
            // Trim allows padded codes such as "F " to map; a null code throws here. Unknown codes
            // give NotSet.
            switch (prorationCd.Trim())
            {
                case "1":
                    {
                        packageAmount = PackageAmount.Partial;
                        break;
                    }
                case "2":
                    {
                        packageAmount = PackageAmount.Additional;
                        break;
                    }
                case "F":
                    {
                        packageAmount = PackageAmount.Full;
                        break;
                    }
                default:
                    {
                        packageAmount = PackageAmount.NotSet;
                        break;
                    }
            }

            return (byte)packageAmount;
        }

        protected ProrationReason GetProrationReasonAndValue(cParticipant part, DateTime firstDate, out byte packageAmount, bool overrideSelected = false, bool overrideOriginal = false)
        {
            ProrationReason reason = default(ProrationReason);
            // When proration is not allowed, the reason stays at its default and packageAmount
            // stays 0.
            packageAmount = 0;

            // first must see if proration is really allowed
            if (SysParams.FIProrateAllowed)
            {
                int daysProrated;
                byte? origProrationAmount;
                bool fullTransferForVOC;

                reason = GetProrationInfo(part, firstDate, out daysProrated, out origProrationAmount, out fullTransferForVOC);

                bool forNewIssue;
                bool forReIssue;
                bool forReload;
                GetIssuanceStatus(part, firstDate, out forNewIssue, out forReIssue, out forReload);

                // Fix as part of issue #2146
                // If an overide is selected for a new issue, or a VOC transfer gets its first issuance,
                // do not prorate. Giver full benefit
                if ((forNewIssue && overrideSelected) || fullTransferForVOC)
                {
                    packageAmount = (byte)PackageAmount.Full;
                }
                else
                {
                    bool goAheadAndGetItemsFromADifferentFEBT = true;

                    if (forNewIssue)
                    {
                        goAheadAndGetItemsFromADifferentFEBT = false;
                    }
                    // A reissue only reuses the earlier proration code if the original is kept by
                    // override or by system setting.
                    if (forReIssue && !overrideOriginal && !SysParams.IsReIssueProrationOriginal)
                    {
                        goAheadAndGetItemsFromADifferentFEBT = false;
                    }

                    if ((forReIssue || forReload)) // actually means Reissues and Transfer only
                    {
                        // On reissues and transfers, age and birth proration are worked out again
                        // rather than copied from an earlier issuance.
                        if (reason == ProrationReason.AgeCriteria || reason == ProrationReason.BirthCriteria)
                        {
                            goAheadAndGetItemsFromADifferentFEBT = false;
                        }
                    }

                    if (goAheadAndGetItemsFromADifferentFEBT)
                    {
                        // use the proration code of the most recent issuance if there is one
                        cParticipantEBTIssuance iss = FindMostRecentIssuance(part, firstDate);
                        // With no earlier issuance for the period, the amount falls back to the
                        // prorated days and date rule, as in the else branch.
                        if (null != iss)
                        {
                            packageAmount = GetPackageAmount(iss.ProrationCd);
                        }
                        else
                        {
                            packageAmount = GetPackageAmount(daysProrated, firstDate);
                        }
                    }
                    else
                    {
                        packageAmount = GetPackageAmount(daysProrated, firstDate);
                    }
                }
            }

            return reason;
        }

        protected ClientList<FIFoodQty> GetFoodItemsForNewIssuance(DateTime firstDate, cParticipantRX package, byte prorationValue, out ClientList<cFIFoodItem> packageFoodItems, out ClientList<cFIFoodItem> removedFoodItems)
        {
            ClientList<FIFoodQty> foodQuantities = new ClientList<FIFoodQty>();
            packageFoodItems = new ClientList<cFIFoodItem>();
            removedFoodItems = new ClientList<cFIFoodItem>();
            if (package != null)
            {
                // The package is first combined using the proration value; items already received
                // are taken out afterwards.
                packageFoodItems = PopulateAndCombineFoodItems(prorationValue, package);
                // remove any food the party has prevously received if there are any to remove
                if (packageFoodItems.Count > 0)
                {
                    ClientList<cFIFoodItem> previousReceivedFoodItems = new ClientList<cFIFoodItem>();
                    // get the remaining food and items already given
                    foreach (cFIFoodItem food in packageFoodItems)
                    {
                        FIFoodQty foodQty;
                        // CreateFoodQuantity fills previousReceivedFoodItems with items already
                        // given for this first date.
                        foodQty = CreateFoodQuantity(food, firstDate, null, previousReceivedFoodItems);
                        if (foodQty != null)
                        {
                            foodQuantities.Add(foodQty);
                        }
                    }
                    // take back the items already received
                    foreach (cFIFoodItem prevFoodItem in previousReceivedFoodItems)
                    {
                        // Each received item is copied with its sequence number and quantity into
                        // removedFoodItems before it is dropped from the package list, so callers
                        // see what was withheld.
                        cFIFoodItem foodItem = new cFIFoodItem(prevFoodItem, prevFoodItem.FISeqNr, (short)prevFoodItem.ItemQt);
                        removedFoodItems.Add(foodItem);
                        packageFoodItems.Remove(prevFoodItem);
                    }
                }
            }
            return foodQuantities;
        }

        /// <summary>
        /// Populates the and combine food items.
        /// </summary>
        /// <param name="issuance">The issuance.</param>
        /// <param name="package">The package.</param>
        /// <returns></returns>
        protected ClientList<cFIFoodItem> PopulateAndCombineFoodItems(cParticipantEBTIssuance issuance, cParticipantRX package = null)
        {
            // Client list object to return
            ClientList<cFIFoodItem> foodItems = null;
            // A null issuance gives null, not an empty list.
            if (issuance != null)
            {
                if (package == null)
                {
                    package = GetIssuedPackage(issuance);
                }
                foodItems = PopulateAndCombineFoodItems(issuance.ProrationCodeValue, package);
            }
            return foodItems;
        }

        /// <summary>
        /// Finds the last EBT issuance.
        /// </summary>
        /// <param name="firstDate">The first date.</param>
        /// <param name="skipREMO">if set to <c>true</c> [skip REMO].</param>
        /// <param name="skipTRAN">if set to <c>true</c> [skip tran].</param>
        /// <returns></returns>
        protected cEBTIssuance FindLastEBTIssuance(DateTime firstDate, bool skipREMO = true, bool skipTRAN = false)
        {
            return FindAllEBTIssuances(firstDate, skipREMO, skipTRAN).LastOrDefault();
        }

        protected List<cEBTIssuance> FindAllEBTIssuances(DateTime firstDate, bool skipREMO = true, bool skipTRAN = false)
        {
            // Only active or hot cards of the current income family are searched; one issuance is
            // listed once even if several of its items match.
            return (from card in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                    where (card.IsAnActiveCard || card.IsAHotCard)
                    from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                    select new { card, issue })
                       .Where((e) =>
                           (skipREMO ? (e.issue.EBTIssueTypeCd != "REMO") : true) &&
                           (skipTRAN ? (e.issue.EBTIssueTypeCd != "TRAN") : true) &&
                           ((e.issue.cEBTIssuedFoodList.Exists(food => food.FirstUseDtAsSaved.Date == firstDate.Date)) || (e.issue.cEBTUniqueIssuanceList.Exists(unique => unique.FirstUseDtAsSaved.Date == firstDate.Date)))
                       )
                       .OrderBy(e => e.issue.IssueDtAsSaved)
                       .Select(e => e.issue)
                       .Distinct().ToList();
        }

        /// <summary>
        /// Determines whether [is last issuance A transfer] [the specified first date].
        /// </summary>
        /// <param name="firstDate">The first date.</param>
        /// <returns></returns>
        protected bool IsLastIssuanceATransfer(DateTime firstDate)
        {
            // it is possible that this is first issuance ever or taking over for someone so account for this.
            cEBTIssuance issue = FindLastEBTIssuance(firstDate);

            // With REMO issuances skipped by default, this reports whether the latest non-REMO
            // issuance for the period is a transfer; with no issuance at all it is false.
            return issue != null ? (issue.EBTIssueTypeCd.Trim() == "TRAN") : false;
        }

        /// <summary>
        /// Gets the pending transfer dates that are within the allowable transfer time frame.
        /// </summary>
        /// <value>The pending transfer dates.</value>
        protected List<IssuanceDates> PendingTransferDates
        {
            get
            {
                List<IssuanceDates> pendingTransferDates = GetAllTransferDates();
                // Iterates over a ToList copy because items are removed from pendingTransferDates
                // inside the loop; removing from the list being enumerated would throw.
                foreach (IssuanceDates dt in pendingTransferDates.ToList())
                {
                    // The name and summary read as the reverse of this test: dates whose transfer
                    // time is NOT up are removed, so the list keeps only dates where
                    // TransferTimeUp is true.
                    if (!TransferTimeUp(dt.FirstDate))
                    {
                        pendingTransferDates.Remove(dt);
                    }
                }
                return pendingTransferDates;
            }
        }

        /// <summary>
        /// Determines whether [is in transfer wait period] [the specified period dates].
        /// </summary>
        /// <param name="periodDates">The period dates.</param>
        /// <returns></returns>
        protected bool IsInTransferWaitPeriod(IssuanceDates periodDates)
        {
            bool isInTransferWaitPeriod = false;
            // Contains relies on IssuanceDates equality; a period that is not among the transfer
            // dates is never in a wait period.
            if (GetAllTransferDates().Contains(periodDates))
            {
                isInTransferWaitPeriod = !TransferTimeUp(periodDates.FirstDate);
            }
            return isInTransferWaitPeriod;
        }

        /// <summary>
        /// Gets a value indicating whether [any transfers pending].
        /// </summary>
        /// <value><c>true</c> if [any transfers pending]; otherwise, <c>false</c>.</value>
        public bool AnyTransfersPending
        {
            get { return (PendingTransferDates.Count > 0); }
        }

        /// <summary>
        /// Transfers the date pending.
        /// </summary>
        /// <param name="firstDate">The first date.</param>
        /// <returns></returns>
        public bool TransferDatePending(DateTime firstDate)
        {
            return (PendingTransferDates.Exists(issd => issd.FirstDate == firstDate));
        }

        /// <summary>
        /// Transfers the time up.
        /// </summary>
        /// <param name="firstDate">The first date.</param>
        /// <returns></returns>
        protected bool TransferTimeUp(DateTime firstDate)
        {
            // Time is up by default: with no TransferAvailDtTm, or one already passed, no date is
            // held back. Only a date on or before the last transfer's first use date, while the
            // window is still open, is not up.
            bool timeUp = true;
            if (CurrentIncomeFamily.TransferAvailDtTm != null)
            {
                if (CurrentIncomeFamily.TransferAvailDtTm > DateTime.Now)
                {
                    // TransferFirstUseDtAsSaved is read without a null check; this branch assumes
                    // it is set whenever TransferAvailDtTm is set and still in the future.
                    DateTimeOffset lastTransferFirstUseDate = CurrentIncomeFamily.TransferFirstUseDtAsSaved.Value;
                    if (lastTransferFirstUseDate.Date >= firstDate.Date)
                    {
                        timeUp = false;
                    }
                }
            }
            return timeUp;
        }

        /// <summary>
        /// Gets all transfer dates.
        /// </summary>
        /// <param name="additionalDatesToConsider">The additional dates to consider.</param>
        /// <returns></returns>
        protected List<IssuanceDates> GetAllTransferDates(List<IssuanceDates> additionalDatesToConsider = null)
        {
            List<IssuanceDates> transferDates = new List<IssuanceDates>();
            // Transfer dates are only worked out in offline delivery mode with an active card;
            // otherwise the result is an empty list, never null.
            if (SysParams.IsDeliveryModeOffline)
            {
                if (CurrentActiveCard != null)
                {
                    List<IssuanceDates> returnDates = GetTransferDatesFromIssuances().Select(ff => new IssuanceDates(ff, "")).Distinct(new IssuanceDates()).ToList();
                    // Food items carry both first and last use dates, while unique issuances only
                    // give a first date, so the two sources build IssuanceDates differently before
                    // being merged.
                    List<IssuanceDates> transferIssuedForCurrentPeriod = (from issue in CurrentActiveCard.cEBTIssuanceList.Cast<cEBTIssuance>()
                                                                          where issue.EBTIssueTypeCd == "TRAN"
                                                                          from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                                                                          select new IssuanceDates(food.FirstUseDtAsSaved.Date, food.LastUseDtAsSaved.Date, "", null))
                        .Union((from issue in CurrentActiveCard.cEBTIssuanceList.Cast<cEBTIssuance>()
                                where issue.EBTIssueTypeCd == "TRAN"
                                from unique in issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                                select new IssuanceDates(unique.FirstUseDtAsSaved.Date, ""))).Distinct(new IssuanceDates()).ToList();

                    if (null != additionalDatesToConsider)
                    {
                        returnDates.AddRange(additionalDatesToConsider);
                    }
                    // Dates for which a TRAN issuance already exists on the active card are
                    // dropped, including any passed in through additionalDatesToConsider, since
                    // those are added before the Except.
                    returnDates = returnDates.Except(transferIssuedForCurrentPeriod, new IssuanceDates()).ToList();
                    // Sorted newest first, assuming IssuanceDates is comparable; the IssuanceDates
                    // instance passed to Distinct and Except serves as the equality comparer.
                    transferDates = returnDates.Distinct(new IssuanceDates()).OrderByDescending(dt => dt).ToList();
                }
            }
            return transferDates;
        }

        #endregion Methods
    }
}
