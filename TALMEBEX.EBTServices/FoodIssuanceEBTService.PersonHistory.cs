using System;
using System.Collections.Generic;
using Microsoft.Practices.CompositeUI;
using System.Linq;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.LoginController.Interface;
using TALMEBEX.Infrastructure.Interface.CommonTypes;
using TALMEBEX.CodeController.Interface;
using System.Xml.Serialization;

using TALMEBEX.EDISDataDefinitions;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices
{
    public partial class FoodIssuanceEBTService : FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
    {
        private EbtIssuanceSummaryLibrary controllerEBTIssuanceSummaryLibrary = new EbtIssuanceSummaryLibrary();
        private ConsumerControllerLibrary moConsumerControllerLibrary = new ConsumerControllerLibrary();
        private EbtControllerLibrary moEBTControllerLibrary = new EbtControllerLibrary();

        private List<IssuanceDates> IdentifyReissuedDates(List<cParticipantEBTIssuance> issuances)
        {
            // A date counts as a reissue date when any REIS or RELO record has that first-use
            // date. Records with no FirstUseDtAsSaved are ignored in all three lists.
            List<DateTime> reissueDates = issuances
                .Where(issue => (issue.EBTIssueTypeCd == "REIS" || issue.EBTIssueTypeCd == "RELO") && issue.FirstUseDtAsSaved.HasValue)
                .Select(issue => issue.FirstUseDtAsSaved.Value.Date)
                .Distinct()
                .ToList();
            // These are ISSU dates that never appear as a reissue date. Because reissueDates
            // excludes them, this list and reissueDates never share a date.
            List<DateTime> issueDates = issuances
                .Where(issue => issue.EBTIssueTypeCd == "ISSU" && issue.FirstUseDtAsSaved.HasValue && !reissueDates.Contains(issue.FirstUseDtAsSaved.Value.Date))
                .Select(issue => issue.FirstUseDtAsSaved.Value.Date)
                .Distinct()
                .ToList();
            // This keeps REIS/RELO dates that are not in issueDates. Since issueDates was built
            // to exclude every reissue date, this is every reissue date.
            List<DateTime> remReissueDates = issuances
                .Where(issue => (issue.EBTIssueTypeCd == "REIS" || issue.EBTIssueTypeCd == "RELO") && issue.FirstUseDtAsSaved.HasValue && !issueDates.Contains(issue.FirstUseDtAsSaved.Value.Date))
                .Select(issue => issue.FirstUseDtAsSaved.Value.Date)
                .Distinct()
                .ToList();

            // IsReissued is true for a date in remReissueDates. With REIS on the 3rd and ISSU on
            // the 5th, the 3rd is true and the 5th is false. A date whose only records carry
            // another type code is false.
            List<IssuanceDates> allDates = issuances
                .Where(issue => issue.FirstUseDtAsSaved != null)
                .Select(issue => issue.FirstUseDtAsSaved.Value.Date)
                .Distinct().Select(dt => new IssuanceDates()
                {
                    Date = dt,
                    IsReissued = remReissueDates.Contains(dt)
                }).ToList();

            return allDates;
        }

        /// <summary>
        /// Returns null for a blank card number, so callers must null-check before using the
        /// summary.
        /// </summary>
        public EbtAccountIssuanceSummary RetrieveIssuanceSummary(string EbtCardNumber)
        {

            if (!IsValidForRetrieval(EbtCardNumber))
                return null;

            return controllerEBTIssuanceSummaryLibrary.LoadFromEbtService(EbtCardNumber);
        }

        /// <summary>
        /// This overload measures the end of the range at the moment of the call.
        /// </summary>
        public FoodIssuancePersonHistory RetrieveFoodIssuancePersonHistory(int participantId, DateTime startingDate)
        {

            // uses the current date as the ending date
            return RetrieveFoodIssuancePersonHistory(participantId, startingDate, DateTime.Now);
        }

        /// <summary>
        /// Builds a participant from the id alone through cParticipant.Empty, so what reaches
        /// validation depends on what that participant carries.
        /// </summary>
        public FoodIssuancePersonHistory RetrieveFoodIssuancePersonHistory(int participantId, DateTime startingDate, DateTime endingDate)
        {

            return RetrieveFoodIssuancePersonHistory(cParticipant.Empty(participantId), startingDate, endingDate);
        }

        public FoodIssuancePersonHistory RetrieveFoodIssuancePersonHistory(cParticipant participant, DateTime startingDate, DateTime endingDate)
        {

            // Validation, the summary lookup and the empty card history can each give null. An
            // empty reissue-date list returns the bare history instead.
            if (!IsValidForRetrieval(participant, startingDate, endingDate))
                return null;

            //Get the Ebt Issuance summary
            var EBTissuance = RetrieveIssuanceSummary(participant.EBTAccountNumber);
            if (EBTissuance == null)
                return null;

            // get the list of issuances
            List<cParticipantEBTIssuance> plist = moConsumerControllerLibrary.loadIssuDates(participant);

            //get the list of reissuance
            List<IssuanceDates> ReissueDate = IdentifyReissuedDates(plist);

            // The history is created before the reissue check so that a participant with no dated
            // issuances still gets an empty history rather than null.
            var history = CreateHistory(participant);

            if (ReissueDate.Count == 0)
            {
                return history;
            }
            //add the issuance dates to the history
            history.IssuanceDatesList = ReissueDate;

            //get the card history
            var cardHistory = moEBTControllerLibrary.RetrieveEBTCardHistory(EBTissuance.ID);
            // Fetched only after the reissue dates are attached, so an empty card history discards
            // that work and returns null.
            if (cardHistory.Count <= 0)
                return null;

            //get the unique issuances with their start and end dates
            var EBTUniqueIssuInfo = EBTissuance.EBTIssuanceList.SelectMany(issue => issue.EBTUniquelIssuances.Select(uniqueissue => new
            {
                ADMINISTRATIVE_AREA_NAME = issue.ADMINISTRATIVE_AREA_NAME,
                CARD_NUMBER = issue.EbtCardNumber,
                DELIVERY_FULFIL_LOCATION_NAME = issue.DELIVERY_FULFIL_LOCATION_NAME,
                EBTCard = issue.EBTCard,
                IssuanceEndDate = uniqueissue.IssuanceEndDate,
                IssuanceStartDate = uniqueissue.UniqueIssuanceStartDate.Value.Date,
                OriginalIssuance = issue
            })).ToList();


            //the local countable issuances are only those issuances where:
            //1. the start date is greater than or equal to the user given starting date
            //2. AND the start date is less than the current date
            //3. AND not an issuance for only one day and less than or equal to current date
            //4. AND the issuance belongs to the participant's card
            var EBTclinicIssuInfo = EBTUniqueIssuInfo.Where(ebtissu =>
                ebtissu.IssuanceStartDate >= startingDate
                && ebtissu.IssuanceStartDate < DateTime.Now
                && (ebtissu.IssuanceEndDate > ebtissu.IssuanceStartDate || ebtissu.IssuanceEndDate.Date != DateTime.Now.Date)
                && (participant.IsClinicAlone == false && ebtissu.OriginalIssuance.EBTCard.Count > 0
                && (participant.EBTAccountNumber.IsNullorEmptyOrWhiteSpace())
                    || ebtissu.OriginalIssuance.EBTCard.Where(card => card.EBTAccountNumber == participant.EBTAccountNumber).ToList().Count > 0))
                .ToList();

            // Each issuance is added once for every unique-issuance row that passed the filter, so
            // a repeated OriginalIssuance yields repeated items. MdmFoodID.Value throws when a
            // food has no id.
            List<IssuanceItem> issuanceitems = new List<IssuanceItem>();

            //create an IssuanceItem for each EBT issuance
            EBTclinicIssuInfo.ForEach(ebtissue =>
            {
                //create a new IssuanceItem based on the issuance
                IssuanceItem issuedItem = new IssuanceItem(ebtissue.OriginalIssuance);
                //add the issued foods
                issuedItem.EBTIssuedFoods = ebtissue.OriginalIssuance.EBTIssuedFoods.Select(tt =>
                            new IssuanceFood(tt.MdmFoodID.Value, tt.IssuedDollarValue.GetValueOrDefault(), tt.UnitsIssued.GetValueOrDefault(),
                            tt.DecimalUnitsIssued)).ToList();

                //add the issuance item to the list
                issuanceitems.Add(issuedItem);
            });

            //add the issuances to the history
            history.IssuedItemsList = issuanceitems.OrderBy(item => item.IssuanceStartDate).ToList();

            //populate the transactions
            var cardTransactions = cardHistory.ToDictionary(
                key => key,
                val =>
                {
                    // An adjustment counts only when its date matches the transaction time
                    // exactly. For a clinic-alone participant the card-number check is skipped.
                    var relevantAdjustments = EBTissuance.EBTAdjustments
                        .Where(trans => trans.AdjustmentDate == val.TransactionDateTime)
                        .Where(trans => trans.CardNumber == participant.EBTAccountNumber || participant.IsClinicAlone)
                        .ToList();
                    // This local shadows the dictionary key parameter, so both branches of the
                    // conditional below pass the same TransactionUniqueId.
                    string key = val.TransactionUniqueId;
                    // The purchase belongs to the latest issued item that started before it, and to
                    // none when no issued item did. The zero-balance test compares whole dates, and
                    // a history with no zero-balance row takes the purchase's own id.
                    return
                        new PersonPurchaseItem
                            (participant.CountyId, history.IssuedItemsList.LastOrDefault(t => t.TransactionStartDate < val.TransactionDateTime)?.ID,
                            PurchaseItem.NormalPurchase,
                            cardHistory.FirstOrDefault(trans => trans.NewBalance == 0)?.TransactionDateTime.Date == DateTime.Now.Date ? key : val.TransactionUniqueId,
                            val.TransactionDateTime.Date,
                            val.EBTFoods.Select(
                                food =>
                                    new BenefitPurchasedFood(0, Convert.ToDecimal(food.Value))).ToList()
                            .Concat(relevantAdjustments.SelectMany(adjustment => adjustment.EBTAdjustedFoods.Select(foods =>
                             new BenefitPurchasedFood(0, foods.Value))).ToList()).ToList());
                });
            // Purchases follow the order of cardHistory. ToDictionary throws if cardHistory
            // repeats an entry.
            history.PurchaseItemsList = cardTransactions.Select(item => item.Value).ToList();
            return history;
        }

        /// <summary>
        /// There is no validation step here. A blank EBTAccountNumber reaches
        /// RetrieveIssuanceSummary and comes back as null.
        /// </summary>
        public FoodIssuancePersonHistory_AR RetrieveARFoodIssuancePersonHistory(cParticipant participant, DateTime startDate)
        {
            var EBTissuance = RetrieveIssuanceSummary(participant.EBTAccountNumber);
            if (EBTissuance == null)
                return null;

            var history = CreateHistory(participant);

            //get the unique issuances with their start and end dates
            var EBTIssuInfo = EBTissuance.EBTIssuanceList.SelectMany(issue => issue.EBTUniquelIssuances.Select(uniqueissue => new
            {
                ADMINISTRATIVE_AREA_NAME = issue.ADMINISTRATIVE_AREA_NAME,
                CARD_NUMBER = issue.EbtCardNumber,
                DELIVERY_FULFIL_LOCATION_NAME = issue.DELIVERY_FULFIL_LOCATION_NAME,
                EBTCard = issue.EBTCard,
                IssuanceEndDate = uniqueissue.IssuanceEndDate,
                IssuanceStartDate = uniqueissue.UniqueIssuanceStartDate.Value.Date,
                OriginalIssuance = issue
            })).ToList();


            //the local countable issuances are only those issuances where:
            //1. the start date is greater than or equal to the user given starting date
            //2. AND the start date is less than the current date
            //3. AND not an issuance for only one day and less than or equal to current date
            //4. AND the issuance has a card for the participant's account
            var EBTclinicIssuInfo = EBTIssuInfo.Where(ebtissu =>
                ebtissu.IssuanceStartDate >= startDate
                && ebtissu.IssuanceStartDate < DateTime.Now
                && (ebtissu.IssuanceEndDate > ebtissu.IssuanceStartDate || ebtissu.IssuanceEndDate.Date != DateTime.Now.Date)
                && ebtissu.OriginalIssuance.EBTCard.Count > 0
                && ebtissu.OriginalIssuance.EBTCard.Where(card => card.EBTAccountNumber == participant.EBTAccountNumber).ToList().Count > 0
                ).ToList();

            // now is read once, so every item below is adjusted against the same instant.
            DateTime now = DateTime.Now;
            // This only touches issuances that have already started. An end date still in the
            // future moves to the 24th of its month, unless it falls on the 23rd or 31st. An end
            // of Mar 28 becomes Mar 24, while an end of Mar 31 stays as it is.
            EBTclinicIssuInfo = EBTclinicIssuInfo.Select(i => new
            {
                ADMINISTRATIVE_AREA_NAME = i.ADMINISTRATIVE_AREA_NAME,
                CARD_NUMBER = i.CARD_NUMBER,
                DELIVERY_FULFIL_LOCATION_NAME = i.DELIVERY_FULFIL_LOCATION_NAME,
                EBTCard = i.EBTCard,
                IssuanceEndDate = i.IssuanceStartDate < now ? (i.IssuanceEndDate < now || i.IssuanceEndDate.Day == 23 || i.IssuanceEndDate.Day == 31 ? i.IssuanceEndDate : new DateTime(i.IssuanceEndDate.Year, i.IssuanceEndDate.Month, 24)) : i.IssuanceEndDate,
                IssuanceStartDate = i.IssuanceStartDate,
                OriginalIssuance = i.OriginalIssuance
            }).ToList();

            // issuDates collects the start and the adjusted end of every kept issuance.
            var issuDates = EBTclinicIssuInfo.SelectMany(issue => new[] { issue.IssuanceStartDate, issue.IssuanceEndDate }).ToList();

            //get the card history
            var cardHistory = moEBTControllerLibrary.RetrieveARHistory(participant.EBTAccountNumber, history.CountyId, participant.ParticipantId);
            // An empty AR card history gives null, not an empty history.
            if (cardHistory.Count == 0)
                return null;

            //create an IssuanceItem for each EBT issuance
            List<IssuanceItem> issuanceitems = new List<IssuanceItem>();
            // Nothing in this method adds to nutritionvalues.
            List<IssuanceFood> nutritionvalues = new List<IssuanceFood>();
            EBTclinicIssuInfo.ForEach(ebtissue =>
            {
                // The item is built from the original issuance, so the adjusted IssuanceEndDate
                // above is not passed in here.
                IssuanceItem issuedItem = new IssuanceItem(ebtissue.OriginalIssuance);
                issuedItem.EBTIssuedFoods = ebtissue.OriginalIssuance.EBTIssuedFoods.Select(tt =>
                            new IssuanceFood(tt.MdmFoodID.Value, tt.IssuedDollarValue.GetValueOrDefault(), tt.UnitsIssued.GetValueOrDefault(),
                            tt.DecimalUnitsIssued)).ToList();
                issuanceitems.Add(issuedItem);
            });

            //add the issuances to the history
            history.IssuedItemsList = issuanceitems.OrderBy(item => item.IssuanceStartDate).ToList();

            //populate the transactions
            var cardTransactions = cardHistory.ToDictionary(
                key => key,
                val => new PersonPurchaseItem
                    (participant.CountyId, history.IssuedItemsList.LastOrDefault(t => t.TransactionStartDate < val.TransactionDateTime)?.ID,
                    PurchaseItem.NormalPurchase,
                    cardHistory.FirstOrDefault(trans => trans.NewBalance == 0)?.TransactionDateTime.Date == DateTime.Now.Date ? "firstrandomrowforclinicpurchase" : val.TransactionUniqueId,
                    val.TransactionDateTime.Date,
                    val.EBTFoods.Select(
                        food =>
                            new BenefitPurchasedFood(0, Convert.ToDecimal(food.Value))).ToList()));

            // There are no adjustments in the AR path, so only card foods make up each purchase.
            // A purchase belongs to the latest issued item that started before it, or to none.
            history.PurchaseItemsList = cardTransactions.Select(item => item.Value).ToList();
            return history;
        }

        /// <summary>
        /// Whitespace-only card numbers are rejected the same way as null or empty ones.
        /// </summary>
        public bool IsValidForRetrieval(string EbtCardNumber)
        {
            if (EbtCardNumber.IsNullorEmptyOrWhiteSpace())
                return false;
            return true;
        }

        public bool IsValidForRetrieval(cParticipant participant, DateTime startingDate, DateTime endingDate)
        {
            // The end date is checked only when bAddAllToEBT is set. In that case it must be set
            // and must fall on or after the start date, comparing dates only. A county or
            // participant id of 0 passes.
            if (startingDate == DateTime.MinValue || participant == null || participant.CountyId < 0 || participant.ParticipantId < 0 || participant.EBTAccountNumber.IsNullorEmptyOrWhiteSpace() || (participant.bAddAllToEBT && endingDate == DateTime.MinValue) || (participant.bAddAllToEBT && endingDate.Date < startingDate.Date))
                return false;
            else
                return true;
        }

        /// <summary>
        /// EBTCardNumber is used here, while the lookups above use EBTAccountNumber.
        /// </summary>
        private FoodIssuancePersonHistory CreateHistory(cParticipant participant)
        {
            //populate returned FoodIssuance of type history
            return new FoodIssuancePersonHistory(participant.CountyId, participant.ParticipantId, participant.EBTCardNumber);
        }

        /// <summary>
        /// Validates the result of cParticipant.Empty(participantId), so it passes only if that
        /// participant has a county id of zero or more and an EBTAccountNumber that is not blank.
        /// </summary>
        public bool IsValidForRetrieval(int participantId, DateTime startingDate, DateTime endingDate)
        {
            return IsValidForRetrieval(cParticipant.Empty(participantId), startingDate, endingDate);
        }

    }
}
