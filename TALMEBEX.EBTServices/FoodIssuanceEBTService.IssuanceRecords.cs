/*
 * Builds EBT issuance records and adjustment transactions and attaches them to the most recent
 * active card. CreateEBTIssuances either makes one TRAN record from ItemsToTransfer, or uses
 * GetParticipantEBTIssuancesForEBTIssuances to sort DistService's new and deleted participant
 * issuances by first-use date into ISSU, REIS and REMO groups. It then makes one record per
 * non-empty group through AddEBTIssuance. AddItemsToIssuanceRecord fills each record period by
 * period and may add CRDB or B2I adjustments for the current period. GetDetailProduct serves
 * detail products from a dictionary in _allDetailProducts that is filled on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using EBTI = TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;

namespace TALMEBEX.EBTServices
{
    public partial class FoodIssuanceEBTService 
        : FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
    {
        #region Private Properties
        /// <summary>
        /// Earliest of the issuance, B2I and CRDB timestamps, minus ten seconds; for example
        /// 10:00:05, 10:00:03 and 10:00:07 give 09:59:53.
        /// </summary>
        DateTimeOffset CurrentRollbackDateTime
        { get { return new List<DateTimeOffset>() { CurrentIssuanceDateTime, CurrentAdjustmentDateTimeForB2I, CurrentAdjustmentDateTimeForCRDB }.OrderBy(dt => dt).First().AddSeconds(-10); } }
        #endregion
        #region Public Methods

        public override void BenefitFamilyChanged()
        { 
            // The base handling runs before DistService is asked to update its benefit family.
            base.BenefitFamilyChanged();
            this.DistService.UpdateBenefitFamily();
        }
        #endregion

        #region Private Methods
        
        /// <summary>
        /// Returns null when the ID is unknown. The dictionary is built from FoodRuleService on the
        /// first call and is not rebuilt by any code here, so later product changes are not picked
        /// up.
        /// </summary>
        private cDetailProductReadOnly GetDetailProduct(Guid id)
        {
            cDetailProductReadOnly ret = null;
            if (_allDetailProducts == null)
            {
                ClientList<cDetailProductReadOnly> coll = this.FoodRuleService.GetAllDetailProducts(false);
                _allDetailProducts = new Dictionary<Guid, cDetailProductReadOnly>();

                foreach (cDetailProductReadOnly dp in coll)
                {
                    // With duplicate IDs the first product is kept, and Dictionary.Add never sees
                    // a repeated key.
                    if (!_allDetailProducts.ContainsKey(dp.ID))
                    {
                        _allDetailProducts.Add(dp.ID, dp);
                    }
                }
            }
            if (_allDetailProducts.ContainsKey(id))
            {
                ret = _allDetailProducts[id];
            }
            return ret;
        }

        /// <summary>
        /// A transfer passes null issuances, so every period key in ItemsToTransfer is used.
        /// Otherwise REMO groups draw items from ItemsOnCard, and ISSU and REIS groups draw from
        /// DistService.ItemsToIssue.
        /// </summary>
        void CreateEBTIssuances(string issueOverrideReason = "", string reIssueOverrideReason = "", string cardMailedReason = "", string manAdjustReasonCode = null, string manAdjustReasonComment = null, bool forTransfer = false)
        {
            if (forTransfer)
            {
                AddEBTIssuance("TRAN", null, this.ItemsToTransfer, issueOverrideReason, reIssueOverrideReason, cardMailedReason, manAdjustReasonCode, manAdjustReasonComment);
            }
            else
            {
                Dictionary<string, List<cParticipantEBTIssuance>> issues = GetParticipantEBTIssuancesForEBTIssuances();

                foreach (string ebtIssueTypeCd in issues.Keys)
                {
                    Dictionary <IssuanceDates, ClientList<IssuanceItem>> itemsToUse = ebtIssueTypeCd == "REMO" ? this.ItemsOnCard : this.DistService.ItemsToIssue;
                    AddEBTIssuance(ebtIssueTypeCd, issues[ebtIssueTypeCd], itemsToUse, issueOverrideReason, reIssueOverrideReason, cardMailedReason, manAdjustReasonCode, manAdjustReasonComment);
                }
            }
        }

        /// <summary>
        /// Groups are decided per first-use date, not per record. A date with a new REIS or RELO is
        /// a reissue date, and a date with only a new ISSU is an issue date.
        /// </summary>
        private Dictionary<string, List<cParticipantEBTIssuance>> GetParticipantEBTIssuancesForEBTIssuances()
        {
            Dictionary<string, List<cParticipantEBTIssuance>> ret = new Dictionary<string, List<cParticipantEBTIssuance>>();

            List<DateTime> reissueDates = this.DistService.NewIssuances.Cast<cParticipantEBTIssuance>().Where(issue => (issue.EBTIssueTypeCd == "REIS" || issue.EBTIssueTypeCd == "RELO") && issue.FirstUseDtAsSaved.HasValue).Select(issue => issue.FirstUseDtAsSaved.Value.Date).Distinct().ToList(); ;

            List<DateTime> issueDates = this.DistService.NewIssuances.Cast<cParticipantEBTIssuance>().Where(issue => issue.EBTIssueTypeCd == "ISSU" && issue.FirstUseDtAsSaved.HasValue && !reissueDates.Contains(issue.FirstUseDtAsSaved.Value.Date)).Select(issue => issue.FirstUseDtAsSaved.Value.Date).Distinct().ToList();

            // A deleted REIS or RELO on an issue date turns that date into a reissue date. For
            // example, a new ISSU for March 1 plus a deleted REIS for March 1 puts every new March
            // 1 issuance into the REIS group.
            List<DateTime> remReissueDates = this.DistService.DeletedIssuances.Cast<cParticipantEBTIssuance>().Where(issue => 
                    (issue.EBTIssueTypeCd == "REIS" || 
                        issue.EBTIssueTypeCd == "RELO") && 
                    issue.FirstUseDtAsSaved.HasValue &&
                    issueDates.Contains(issue.FirstUseDtAsSaved.Value.Date)
                        ).Select(issue => issue.FirstUseDtAsSaved.Value.Date).Distinct().ToList();

            issueDates.RemoveAll(dt => remReissueDates.Contains(dt));
            reissueDates.AddRange(remReissueDates.FindAll(dt => !reissueDates.Contains(dt)));

            // These take every new issuance on a grouped date, whatever its own type code.
            List<cParticipantEBTIssuance> reissues = DistService.NewIssuances.FindAll(iss => iss.FirstUseDtAsSaved.HasValue && reissueDates.Contains(iss.FirstUseDtAsSaved.Value.Date));
            List<cParticipantEBTIssuance> issuances = DistService.NewIssuances.FindAll(iss => iss.FirstUseDtAsSaved.HasValue && issueDates.Contains(iss.FirstUseDtAsSaved.Value.Date));

            // Deleted issuances whose date is in neither group are removal candidates.
            // FindRemovedPeriodIssuances then adds the family's issuances that no longer match a
            // valid period.
            List<cParticipantEBTIssuance> removals = this.DistService.DeletedIssuances.Cast<cParticipantEBTIssuance>().Where(issue => issue.FirstUseDtAsSaved.HasValue && !issueDates.Contains(issue.FirstUseDtAsSaved.Value.Date) && !reissueDates.Contains(issue.FirstUseDtAsSaved.Value.Date)).ToList();

            removals = FindRemovedPeriodIssuances(removals);
            
            List<cParticipantEBTIssuance> finRemovals = new List<cParticipantEBTIssuance>();

            foreach (cParticipantEBTIssuance issue in removals)
            {
                // A candidate is kept only when the card's last issuance for that date exists and
                // is not already a removal. When FindLastEBTIssuance returns null, the candidate
                // is dropped.
                cEBTIssuance lastPartCardIssue = FindLastEBTIssuance(issue.FirstUseDtAsSaved.Value.Date);
                if (lastPartCardIssue != null && lastPartCardIssue.EBTIssueTypeCd != "REMO")
                {
                    finRemovals.Add(issue);
                }
            }

            // New REMO issuances outside both date groups are added directly, skipping any with an
            // ID already in the list.
            foreach (cParticipantEBTIssuance issue in this.DistService.NewIssuances.Cast<cParticipantEBTIssuance>().Where(issue => issue.EBTIssueTypeCd == "REMO" && issue.FirstUseDtAsSaved.HasValue && !issueDates.Contains(issue.FirstUseDtAsSaved.Value.Date) && !reissueDates.Contains(issue.FirstUseDtAsSaved.Value.Date)))
            {
                if (!finRemovals.Exists(iss => iss.ID == issue.ID))
                {
                    finRemovals.Add(issue);
                }
            }

            // Empty groups are left out, so the caller creates no record for them.
            if (issuances.Count > 0)
            {
                ret.Add("ISSU", issuances);
            }
            if (reissues.Count > 0)
            {
                ret.Add("REIS", reissues);
            }
            if (finRemovals.Count > 0)
            {
                ret.Add("REMO", finRemovals);
            }

            return ret;
        }

        /// <summary>
        /// Adds to the given removals every issuance of the current income family's participants
        /// that starts on or after the current period date and matches no valid issuance date. Only
        /// one entry per participant and date is added, and entries already in the list take
        /// precedence.
        /// </summary>
        protected List<cParticipantEBTIssuance> FindRemovedPeriodIssuances(List<cParticipantEBTIssuance> existingRemIssues)
        {
            DateTime currentDate = this.CurrentPeriodIssuanceDate;
            List<EBTI.IssuanceDates> validDates = this.GetValidIssuanceDates();
            List<cParticipantEBTIssuance> retList = existingRemIssues.ToList();
            foreach (cParticipant part in this.AvailableParticipants)
            {
                // Participants with no income family are skipped, and all participants are skipped
                // when CurrentIncomeFamily is null.
                if (part.CurrentParticipantIncFamily != null && this.CurrentIncomeFamily != null)
                {
                    if (part.CurrentParticipantIncFamily.IncF_ID == this.CurrentIncomeFamily.ID)
                    {
                        // Newest records come first, so the most recently created issuance wins
                        // for a participant and date.
                        foreach (cParticipantEBTIssuance issue in part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>().Where(issue => issue.FirstUseDtAsSaved.HasValue && issue.FirstUseDtAsSaved.Value.Date >= currentDate && !validDates.Exists(id => id.FirstDate.Date == issue.FirstUseDtAsSaved.Value.Date)).OrderByDescending(issue => issue.CreateDt).ToList())
                        {
                            if (!retList.Exists(pei => pei.Part_ID == part.ID && pei.FirstUseDtAsSaved.Value.Date == issue.FirstUseDtAsSaved.Value.Date))
                            {
                                retList.Add(issue);
                            }
                        }
                    }
                }
            }
            
            // Removals that are already saved are dropped, leaving only new ones. The result is
            // sorted by first-use date, earliest first.
            return retList.FindAll(pei => pei.EBTIssueTypeCd != "REMO" || (pei.EBTIssueTypeCd == "REMO" && pei.isNew)).OrderBy(pei => pei.FirstUseDtAsSaved.Value).ToList();
        }

        void AddEBTIssuance(string ebtIssueTypeCd, List<cParticipantEBTIssuance> issues, Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemsToUse, string issueOverrideReason = "", string reIssueOverrideReason = "", string cardMailedReason = "", string manAdjustReasonCode = null, string manAdjustReasonComment = null)
        {
            bool forReissue = ebtIssueTypeCd == "REIS";
            // Null issuances, as in a transfer, mean "use all item periods". An empty list creates
            // no record at all.
            if (issues == null || issues.Count > 0)
            {
                cEBTIssuance newIssuanceRecord = new cEBTIssuance();
                newIssuanceRecord.ID = Guid.NewGuid();
                newIssuanceRecord.EBTIssueTypeCd = ebtIssueTypeCd;
                newIssuanceRecord.EBTC_ID = MostRecentActiveCard.ID;
                newIssuanceRecord.IssueDt = CurrentIssuanceDateTime;
                newIssuanceRecord.IssueDtAsSaved = CurrentIssuanceDateTime;
                newIssuanceRecord.IssueDtDate = CurrentIssuanceDateTime.Date;
                newIssuanceRecord.InsertStfpID = CurrentStfpID;
                // Override codes are stored only on REIS records, with empty strings stored as
                // null.
                if (forReissue)
                {
                    newIssuanceRecord.ProrationOverrideCd = string.IsNullOrEmpty(issueOverrideReason) ? null : issueOverrideReason;
                    newIssuanceRecord.ProrationReissueOverrideCd = string.IsNullOrEmpty(reIssueOverrideReason) ? null : reIssueOverrideReason;
                }

                // Unlike the override codes, an empty mailed reason is stored as an empty string,
                // not null.
                newIssuanceRecord.EBTMailedReasonCd = string.IsNullOrEmpty(cardMailedReason) ? string.Empty : cardMailedReason;
                AddItemsToIssuanceRecord(newIssuanceRecord, MostRecentActiveCard, issues, itemsToUse, forReissue, manAdjustReasonCode, manAdjustReasonComment);
            }
        }

        /// <summary>
        /// Gives the record food and unique items for each period, stamps matching item periods
        /// with the record's issue time, then adds the record to the card.
        /// </summary>
        void AddItemsToIssuanceRecord(cEBTIssuance issuanceRecord, cEBTCard card, List<cParticipantEBTIssuance> issues, Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemsToUse, bool forReissue, string manAdjustReasonCode = null, string manAdjustReasonComment = null)
        {
            List<IssuanceDates> issuedDates =null;
            cEBTAdjustmentTransaction reissueAdjustment = null;
            cEBTAdjustmentTransaction manAdjustment = null;
            DateTime currentDate = this.CurrentPeriodIssuanceDate;

            // A reissue gets a CRDB adjustment, and a manual reason code gets a B2I one. Both may
            // exist at once.
            if (forReissue)
            {
                reissueAdjustment = CreateAdjustmentTransaction(card);
            }

            if (!string.IsNullOrEmpty(manAdjustReasonCode))
            {
                manAdjustment = CreateAdjustmentTransaction(card, manAdjustReasonCode, manAdjustReasonComment);
            }

            if (issues != null)
            {
                // Only issuances with both first-use and last-use dates give a period. Duplicate
                // periods are merged using IssuanceDates as the comparer, and the list is ordered
                // descending.
                issuedDates = issues.Cast<cParticipantEBTIssuance>().Where(issue => issue.FirstUseDtAsSaved.HasValue && issue.LastUseDtAsSaved.HasValue).Select(issue => new IssuanceDates(issue.FirstUseDtAsSaved.Value.Date, issue.LastUseDtAsSaved.Value.Date)).Distinct(new IssuanceDates()).OrderByDescending(id => id).ToList();
            }
            else
            {
                issuedDates = itemsToUse.Keys.ToList();
            }

            foreach (IssuanceDates dates in issuedDates)
            {
                if (itemsToUse.ContainsKey(dates))
                {
                    // The IssueDt is set on the key object stored in the dictionary, so later
                    // readers of itemsToUse see it.
                    itemsToUse.Keys.Where(dt => dt.Equals(dates)).FirstOrDefault().IssueDt = issuanceRecord.IssueDt.DateTime;
                }
                // Removal records get no food lines, only unique items.
                if (issuanceRecord.EBTIssueTypeCd != "REMO")
                {
                    AddFoodToEBTIssuance(issuanceRecord, dates, itemsToUse);
                }

                AddUniqueToEBTIssuance(issuanceRecord, dates);

                // Adjustments only collect food for the period that starts on
                // CurrentPeriodIssuanceDate.
                if (dates.FirstDate == currentDate)
                {
                    if (reissueAdjustment != null)
                    {
                        AddFoodToEBTAdjustment(reissueAdjustment, dates, itemsToUse);
                    }
                    if (manAdjustment != null)
                    {
                        AddFoodToEBTAdjustment(manAdjustment, dates, itemsToUse);
                    }
                }
            }

            bool forRemove = issuanceRecord.EBTIssueTypeCd == "REMO";

            if (forReissue | forRemove)
            {
                // The card contents XML is captured only for REIS and REMO records. A reissue
                // adjustment is attached to the card only if it collected food.
                issuanceRecord.ReadCardContentsXML = this.CardService.XMLForCard;
                if (reissueAdjustment != null && reissueAdjustment.cEBTAdjustmentFoodList.Count > 0)
                {
                    reissueAdjustment.ReadCardContentsXML = issuanceRecord.ReadCardContentsXML;
                    card.cEBTAdjustmentTransactionList.Add(reissueAdjustment);
                }
            }
            if (manAdjustment != null && manAdjustment.cEBTAdjustmentFoodList.Count > 0)
            {
                // For ISSU or TRAN records this copies whatever ReadCardContentsXML the record
                // already holds, because it was not set above. An adjustment with no food is
                // discarded.
                manAdjustment.ReadCardContentsXML = issuanceRecord.ReadCardContentsXML;
                card.cEBTAdjustmentTransactionList.Add(manAdjustment);
            }

            // The issuance record is added to the card even when no period produced items.
            card.cEBTIssuanceList.Add(issuanceRecord);
        }

        /// <summary>
        /// No reason code gives a CRDB transaction stamped with the CRDB time. A reason code gives
        /// a B2I transaction stamped with the B2I time, and the comment is kept only when it is
        /// non-empty.
        /// </summary>
        cEBTAdjustmentTransaction CreateAdjustmentTransaction(cEBTCard card, string manAdjustReasonCode = null, string manAdjustReasonComment = null)
        {
            cEBTAdjustmentTransaction ret = new cEBTAdjustmentTransaction();

            ret.ID = Guid.NewGuid();
            ret.EBTC_ID = card.ID;
            if (string.IsNullOrEmpty(manAdjustReasonCode))
            {
                ret.TransTypeCd = "CRDB";
                ret.TransactionDt = CurrentAdjustmentDateTimeForCRDB;
                ret.TransactionDtAsSaved = CurrentAdjustmentDateTimeForCRDB;
                ret.TransactionDtDate = CurrentAdjustmentDateTimeForCRDB.Date;
            }
            else
            {
                ret.TransTypeCd = "B2I";
                ret.TransactionDt = CurrentAdjustmentDateTimeForB2I;
                ret.TransactionDtAsSaved = CurrentAdjustmentDateTimeForB2I;
                ret.TransactionDtDate = CurrentAdjustmentDateTimeForB2I.Date;
                ret.ManAdjReasonCd = manAdjustReasonCode;
                if (!string.IsNullOrEmpty(manAdjustReasonComment))
                {
                    ret.ManAdjReason = manAdjustReasonComment;
                }
            }
            return ret;
        }
        #endregion
    }
}
