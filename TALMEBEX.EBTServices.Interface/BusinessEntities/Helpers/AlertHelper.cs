/*
 * Builds user-facing alerts from numbered message templates supplied by the error message service,
 * keeps every alert it creates in one list, and notifies listeners through events. Each public
 * ErrorNNNN method formats its arguments into strings and passes them to CreateParticipantAlert or
 * CreateAlert. CreateAlert looks the number up, fills the template placeholders in argument order,
 * appends the alert and raises NewAlert. The list persists across calls until ClearCurrentAlerts
 * empties it and raises AlertsCleared, and AlertExists and ParticipantAlertExists search it by
 * number and title so callers can check before adding an alert again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.ErrorMessageController.Interface.BusinessEntities;
using TALMEBEX.ErrorMessageController.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers
{
    /// <summary>
    /// Helper class to create Alerts.
    /// </summary>
    public class AlertHelper
    {
        /// <summary>
        /// Custom numeric format with at least two and at most three decimals and no forced leading
        /// zero, so 0.25 gives ".25", 2.5 gives "2.50" and 12.3456 rounds to "12.346".
        /// </summary>
        private const string FORMAT_DEC = "###.00#";
        /// <summary>
        /// Full month name, day without a leading zero and four-digit year; the range and
        /// begin-date formats below repeat this pattern inline.
        /// </summary>
        private const string FORMAT_DATE = "MMMM d, yyyy";
        private const string FORMAT_DATE_RANGE = "{0:MMMM d, yyyy} - {1:MMMM d, yyyy}";
        private const string OUT_OF_STATE_VOC = "Out-of-State VOC";
        private const string FORMAT_PART_BEGIN_DATE = "{0} beginning {1:MMMM d, yyyy}";
        /// <summary>
        /// Amount in FORMAT_DEC's pattern followed by a unit of measure, so 2.5 and "gal" give
        /// "2.50 gal".
        /// </summary>
        private const string FORMAT_DEC_UOM = "{0:###.00#} {1}";
        private const string FORMAT_CONT_RULE_NAME = "{0} under food rule '{1}'";

        #region Delegates
        public delegate void NewAlertHandler(object sender, Alert newAlert);
        public delegate void AlertClearedHandler(object sender);
        #endregion Delegates

        #region Events
        /// <summary>
        /// Raised by CreateAlert after the alert has been added, so handlers already see it in
        /// CurrentAlerts.
        /// </summary>
        public event NewAlertHandler NewAlert;
        public event AlertClearedHandler AlertsCleared;
        #endregion Events

        #region Local Member Data
        private IErrorMessageService _errorService;
        /// <summary>
        /// Every alert created since construction or the last ClearCurrentAlerts; CurrentAlerts
        /// exposes this same list.
        /// </summary>
        private ClientList<Alert> _allAlerts;

        public AlertHelper(IErrorMessageService errorService)
        {
            _errorService = errorService;
            _allAlerts = new ClientList<Alert>();
        }
        #endregion Local Member Data

        #region Private Methods
        /// <summary>
        /// Looks up the template for errorNum and, when one is found, builds an alert titled with
        /// label and numbered with errorNum as text, then stores it and raises NewAlert. When the
        /// service returns no message, nothing is stored, no event fires and null is returned.
        /// </summary>
        private Alert CreateAlert(int errorNum, string label, params string[] subst)
        {
            Alert alert = null;
            cErrorMessage errorMessage = _errorService.GetErrorMessage(errorNum);
            if (errorMessage != null)
            {
                String msg = errorMessage.PublicErrorDc;
                // Formatting only when substitutions exist leaves a template without arguments
                // untouched, so literal braces in it cannot trip String.Format; the strings fill
                // {0}, {1} and so on in the order given.
                if (subst.Length > 0)
                {
                    msg = String.Format(msg, subst);
                }

                alert = new Alert(label, errorNum.ToString(), msg);
            }
            if (alert != null)
            {
                _allAlerts.Add(alert);
                if (NewAlert != null)
                {
                    NewAlert(this, alert);
                }
            }
            return alert;
        }

        /// <summary>
        /// Titles the alert with the participant's food alert label, which is what
        /// ParticipantAlertExists later matches on, and flags it when the participant's family
        /// member is in a hidden category.
        /// </summary>
        private Alert CreateParticipantAlert(cParticipant part, int errorNum, params string[] subst)
        {
            Alert alert = CreateAlert(errorNum, part.FoodAlertParticipantLabel.ToString(), subst);
            alert.PartIsOverAgedorDeceased = part.FamilyMember.IsHiddenCategory;

            return alert;
        }

        /// <summary>
        /// Returns the first substitution that DateTime.TryParse accepts under the current culture,
        /// rewritten as yyyy-MM-dd, or an empty string when none parses.
        /// </summary>
        private string FindDate(params string[] subst)
        {
            string findDate = "";
            foreach (string fmtStr in subst)
            {
                DateTime dt;
                if (DateTime.TryParse(fmtStr, out dt))
                {
                    findDate = dt.ToString("yyyy-MM-dd");
                    break;
                }
            }
            return findDate;
        }
        #endregion Private Methods

        #region Published Methods
        /// <summary>
        /// Matches on the number as text; a null or empty title matches any title, so
        /// AlertExists(4827) is true for a 4827 alert under any participant label.
        /// </summary>
        public bool AlertExists(int errorNum, string title = "")
        {
            return _allAlerts.Cast<Alert>()
                .Where(alert => alert.Number == errorNum.ToString() && (string.IsNullOrEmpty(title)
                    || alert.Title == title))
                .FirstOrDefault() != null;
        }

        public bool ParticipantAlertExists(cParticipant part, int errorNum)
        {
            return AlertExists(errorNum, part.FoodAlertParticipantLabel.ToString());
        }

        public string FormatDate(DateTime theDate)
        {
            return theDate.ToString(FORMAT_DATE);
        }

        public string FormatDecimal(decimal theDec)
        {
            return theDec.ToString(FORMAT_DEC);
        }

        /// <summary>
        /// The list is emptied before AlertsCleared fires, so handlers see an empty CurrentAlerts.
        /// </summary>
        public void ClearCurrentAlerts()
        {
            _allAlerts.Clear();
            if (AlertsCleared != null)
            {
                AlertsCleared(this);
            }
        }

        /// <summary>
        /// Returns the helper's own list, so later CreateAlert and ClearCurrentAlerts calls change
        /// what callers hold.
        /// </summary>
        public ClientList<Alert> CurrentAlerts
        {
            get { return _allAlerts; }
        }
        #endregion Published Methods

        #region Individual Alerts
        public Alert Error4827InfantBFDesc(cParticipant part)
        {
            return CreateParticipantAlert(part, 4827);
        }

        public Alert Error10126PendingTransfers(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10126, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10133RetrievedParticipants(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10133, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10222QualifyFoodBenefits(cParticipant part, DateTime startDate)
        {
            // The fixed text fills {1}, which moves the date to {2}.
            return CreateParticipantAlert(part, 10222, part.FullNameFirstNameFirst, OUT_OF_STATE_VOC, FormatDate(startDate));
        }

        public Alert Error10214NoFoods(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10214, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error4800NoProfile(cParticipant part)
        {
            return CreateParticipantAlert(part, 4800);
        }

        public Alert Error10201PackageNotVerified(cParticipant part, DateTime startDate)
        {
            // Name and start date are merged into one substitution, so template 10201 receives
            // only {0}.
            string partBeginDate = String.Format(FORMAT_PART_BEGIN_DATE, part.FullNameFirstNameFirst, startDate);
            return CreateParticipantAlert(part, 10201, partBeginDate);
        }

        public Alert Error10221MaxUnitsExceeded(cParticipant part, cParticipantRX package, FoodRuleDetail detail, FoodRuleCategory cat,
            string foodDesc, DateTime startDate, DateTime endDate)
        {
            string maxUnits = String.Format(FORMAT_DEC_UOM, detail.MaxUnits, cat.UOM);
            string ruleName = String.Format(FORMAT_CONT_RULE_NAME, foodDesc, detail.Name);
            string dates = String.Format(FORMAT_DATE_RANGE, startDate, endDate);
            // Substitutions in order: name, maximum with unit, food under rule name, date range,
            // package name.
            return CreateParticipantAlert(part, 10221, part.FullNameFirstNameFirst, maxUnits, ruleName, dates, package.Name);
        }

        public Alert Error31044MaxUnitsExceeded(List<IssuanceItem> itemsInIssuance, List<FoodRuleDetail> details, IssuanceDates dates,
            decimal actualUnits, decimal maxUnits)
        {
            // Fallback unit, kept unless the matching categories agree on exactly one unit.
            string uom = "item(s)";
            // Pairs every issuance item with every rule detail and each of that detail's
            // categories, keeps categories whose container ID equals the item's ContainerID and
            // collects their distinct units. For example, matches with "oz" and "oz" give the
            // single unit "oz", while "oz" and "gal", or no match at all, leave "item(s)".
            List<string> uoms = itemsInIssuance.SelectMany(item => details.Cast<FoodRuleDetail>(), (item, detail) => new { item, detail })
                                               .SelectMany(e => e.detail.FoodCategoriesByContainer.Values.Cast<FoodRuleCategory>(),
                                                           (e, cat) => new { e, cat })
                                               .Where(e => e.cat.Container.ID == e.e.item.ContainerID)
                                               .Select(e => e.cat.UOM).Distinct().ToList();
            if (uoms.Count == 1)
            {
                uom = uoms[0];
            }

            string detailNames = String.Join("; ", details.ConvertAll(det => det.Name));
            string itemDescs   = String.Join("; ", itemsInIssuance.ConvertAll(ii => ii.CatSubCatDescription + " " + ii.Description));
            string maxUnitStr  = String.Format(FORMAT_DEC_UOM, maxUnits, uom);
            string actUnitStr  = String.Format(FORMAT_DEC_UOM, actualUnits, uom);
            // This title is not a participant label, so ParticipantAlertExists never finds this
            // alert; AlertExists needs this exact title or an empty one.
            string title       = detailNames + " (" + dates.ToString() + ")";

            // CreateAlert is called directly, so no participant flag is set on this alert.
            return CreateAlert(31044, title, detailNames, itemDescs, maxUnitStr, actUnitStr);
        }

        public Alert Error10217NoInterviewUnderTwoYears(cParticipant part)
        {
            return CreateParticipantAlert(part, 10217, part.FullNameFirstNameFirst);
        }

        public Alert Error10225VOCNonQualify(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10225, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10207NotCategoricallyEligible(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10207, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10208NotEligible(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10208, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10204Terminated(cParticipant part, DateTime startDate, DateTime termDate)
        {
            // Termination date fills {1} and start date {2}, the reverse of the parameter order.
            return CreateParticipantAlert(part, 10204, part.FullNameFirstNameFirst, FormatDate(termDate), FormatDate(startDate));
        }

        public Alert Error10212ProvisionalCert(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10212, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10210PreCert(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10210, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10205NotCertified(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10205, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10226NotCertified(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10226, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10436PartBFOutOfRange(cParticipant part, DateTime startDate)
        {
            return CreateParticipantAlert(part, 10436, part.FullNameFirstNameFirst, FormatDate(startDate));
        }

        public Alert Error10018NoFoodRestriction(cParticipant part)
        {
            return CreateParticipantAlert(part, 10018, part.FullNameFirstNameFirst);
        }

        public Alert Error10440MedicalDocumentationExpired(cParticipant part, cParticipantRX package, DateTime startDate)
        {
            // The package name, not the participant name, fills {0}.
            return CreateParticipantAlert(part, 10440, package.Name, FormatDate(startDate));
        }
        #endregion Individual Alerts
    }
}
