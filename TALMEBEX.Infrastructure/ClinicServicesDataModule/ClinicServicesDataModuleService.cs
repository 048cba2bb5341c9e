using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.FoodRuleController.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;

namespace TALMEBEX.ClinicServicesDataModule
{
    /// <summary>
    /// Holds the benefit family currently loaded. Each family is kept as the file
    /// &lt;BenefitFamilyFolder&gt;/&lt;family id&gt;.xml, whose root element is &lt;cBenefitFamily&gt;.
    /// </summary>
    public class ClinicServicesDataModuleService : IClinicServicesDataModuleService
    {
        private cBenefitFamilyDatasetEntity _entity;
        private cIncomeFamily _currentIncomeFamily;
        private IFoodRuleService _foodRuleService;

        /// <summary>Raised when a family has been loaded or another dataset entity has been set.</summary>
        [EventPublication("BenefitFamilyDatasetEntityRefreshed", PublicationScope.Global)]
        public event EventHandler<EventArgs> BenefitFamilyDatasetEntityRefreshed;

        [ServiceDependency]
        public IFoodRuleService FoodRuleService
        {
            set { _foodRuleService = value; }
        }

        private static string FamilyFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["BenefitFamilyFolder"] ?? "Families"); }
        }

        public cBenefitFamilyDatasetEntity BenefitFamilyDatasetEntity
        {
            get { return _entity; }
        }

        public cBenefitFamilyDatasetEntity NewBenefitFamilyDataSetEntity
        {
            set
            {
                _entity = value;
                Refreshed();
            }
        }

        public cBenefitFamily BenefitFamily
        {
            get { return _entity?.cBenefitFamilyList.FirstOrDefault(); }
        }

        /// <summary>The income family being worked on; the family's first one until another is set.</summary>
        public cIncomeFamily CurrentIncomeFamily
        {
            get
            {
                if (_currentIncomeFamily == null && BenefitFamily != null)
                {
                    _currentIncomeFamily = BenefitFamily.cIncomeFamilyList.FirstOrDefault();
                }
                return _currentIncomeFamily;
            }
            set { _currentIncomeFamily = value; }
        }

        public ClientList<cAppointment> Appointments
        {
            get { return BenefitFamily != null ? BenefitFamily.cAppointmentList : new ClientList<cAppointment>(); }
        }

        /// <summary>Food items of packages already looked up; emptied when another family is loaded.</summary>
        public ClientList<cFIFoodItem> FIFoodItems { get; } = new ClientList<cFIFoodItem>();

        public ClientList<cSFIFoodItem> SFIFoodItems
        {
            get { return BenefitFamily != null ? BenefitFamily.cSFIFoodItemList : new ClientList<cSFIFoodItem>(); }
        }

        /// <summary>Whether over-aged and deceased participants are shown (and alerted on).</summary>
        public bool ShowingOverAgeAndDeceased { get; set; }

        /// <summary>True when the last save failed; cServiceMessages then says why.</summary>
        public bool LastSaveServiceMessage { get; private set; }

        public void GetBenefitFamily(Guid benefitFamilyId)
        {
            cBenefitFamily family = (cBenefitFamily)FamilyXml.Read(XElement.Load(FamilyPath(benefitFamilyId)), typeof(cBenefitFamily));
            RestoreLinks(family);
            _entity = new cBenefitFamilyDatasetEntity();
            _entity.cBenefitFamilyList.Add(family);
            Refreshed();
        }

        public void SaveBenefitFamily()
        {
            Save();
        }

        public void SaveBenefitFamilyForCardActivities()
        {
            Save();
        }

        public void ClearBenefitFamilyDataset()
        {
            _entity = null;
            _currentIncomeFamily = null;
            FIFoodItems.Clear();
        }

        /// <summary>Describes the breastfeeding level of each participant's current package.</summary>
        public void AssignBFLevelDescription()
        {
            DateTime today = DateTime.Now.Date;
            foreach (cParticipant part in BenefitFamily.AllParticipants)
            {
                cParticipantRX package = part.CurrentParticipantRx;
                if (package != null)
                {
                    switch (part.GetBFLevel(today, today, today))
                    {
                        case "FULL":
                            package.BFLevelDescription = "Full BF";
                            break;
                        case "PART":
                            package.BFLevelDescription = part.IsMomBFOutOfRange(today, today) ? "Partial BF Out of Range" : "Partial BF Within Range";
                            break;
                        case "NONE":
                        case "NOBF":
                            package.BFLevelDescription = "No BF";
                            break;
                        default:
                            package.BFLevelDescription = string.Empty;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the package switches ahead: for each current participant and each of the
        /// issuance periods to come (its issuance months, plus one when canAddExtraMonth), the
        /// periods whose package differs from the one before. Returns, by participant name, the
        /// first day of each such period and whether its new package is verified.
        /// </summary>
        public Dictionary<string, Dictionary<DateTime, bool>> CreateParticipantRxs(bool canAddExtraMonth)
        {
            Dictionary<string, Dictionary<DateTime, bool>> switches = new Dictionary<string, Dictionary<DateTime, bool>>();
            DateTime today = DateTime.Now.Date;
            int issuanceDay = Math.Min(BenefitFamily.FamilyFloatingDayToUse > 0 ? BenefitFamily.FamilyFloatingDayToUse : 1, 28);
            DateTime periodStart = new DateTime(today.Year, today.Month, issuanceDay);
            if (periodStart > today)
            {
                periodStart = periodStart.AddMonths(-1);
            }
            foreach (cParticipant part in BenefitFamily.CurrentParticipants)
            {
                cParticipantRX previous = part.RxAsOf(periodStart.AddDays(-1));
                int periods = part.FIIssuanceMonths + (canAddExtraMonth ? 1 : 0);
                for (int index = 0; index < periods; index++)
                {
                    DateTime firstDate = periodStart.AddMonths(index);
                    cParticipantRX package = part.RxAsOf(firstDate.AddMonths(1).AddDays(-1));
                    if (previous != null && package != null && package != previous)
                    {
                        string name = part.FoodAlertParticipantLabel.ToString();
                        if (!switches.ContainsKey(name))
                        {
                            switches.Add(name, new Dictionary<DateTime, bool>());
                        }
                        switches[name][firstDate] = package.VerifiedIn;
                    }
                    previous = package;
                }
            }
            return switches;
        }

        public cCertificationSnapshot GetCertificationSnapshotByFamilyMemberId(Guid familyMemberId, cCertification cert)
        {
            return cert?.cCertificationSnapshotList.Find(snapshot => snapshot.FMem_ID == familyMemberId);
        }

        private static string FamilyPath(Guid familyId)
        {
            return Path.Combine(FamilyFolder, familyId + ".xml");
        }

        private void Refreshed()
        {
            _currentIncomeFamily = null;
            FIFoodItems.Clear();
            BenefitFamilyDatasetEntityRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes each family of the dataset entity to its file; a failure is reported in cServiceMessages.</summary>
        private void Save()
        {
            _entity.cServiceMessages.Clear();
            LastSaveServiceMessage = false;
            try
            {
                List<cWICBusinessObject> records = new List<cWICBusinessObject>();
                Directory.CreateDirectory(FamilyFolder);
                // As the database does, issuance rows inserted by one save get the save's time as InsertDt,
                // and unique issuance rows without a number get the next one.
                DateTime insertDt = DateTime.Now;
                foreach (cBenefitFamily family in _entity.cBenefitFamilyList)
                {
                    List<cEBTIssuance> cardIssues = family.cIncomeFamilyList.SelectMany(income => income.cEBTCardList).SelectMany(card => card.cEBTIssuanceList).ToList();
                    cardIssues.Where(issue => issue.isNew).ToList().ForEach(issue => issue.InsertDt = insertDt);
                    List<cEBTUniqueIssuance> uniques = cardIssues.SelectMany(issue => issue.cEBTUniqueIssuanceList).ToList();
                    long lastUniqueNr = uniques.Max(unique => unique.UniqueIssuanceNr) ?? 0;
                    uniques.Where(unique => !(unique.UniqueIssuanceNr > 0)).ToList().ForEach(unique => unique.UniqueIssuanceNr = ++lastUniqueNr);
                    family.cFamilyMemberList.SelectMany(member => member.cParticipantList).SelectMany(part => part.cParticipantEBTIssuanceList)
                        .Where(issue => issue.isNew).ToList().ForEach(issue => issue.InsertDt = insertDt);
                    FamilyXml.Write("cBenefitFamily", family, records).Save(FamilyPath(family.ID));
                }
                records.ForEach(record => record.isNew = false);
            }
            catch (Exception ex)
            {
                LastSaveServiceMessage = true;
                _entity.cServiceMessages.Add(ex.Message);
            }
        }

        /// <summary>
        /// Restores the links the file does not hold: each participant's family member, family
        /// and packages' food catalog, each issuance's participant, and for each withdrawal or
        /// new-package reissue the latest earlier issuance of the same period.
        /// </summary>
        private void RestoreLinks(cBenefitFamily family)
        {
            foreach (cFamilyMember member in family.cFamilyMemberList)
            {
                foreach (cParticipant part in member.cParticipantList)
                {
                    part.FamilyMember = member;
                    part.Family = family;
                    part.cParticipantRXList.ForEach(package => package.FoodRules = _foodRuleService);
                    foreach (cParticipantEBTIssuance issue in part.cParticipantEBTIssuanceList)
                    {
                        issue.ParticipantReference = part;
                        if (issue.EBTIssueTypeCd.IsEqual("REMO") || issue.EBTIssueTypeCd.IsEqual("REIS"))
                        {
                            issue.OriginalIssuanceReference = part.cParticipantEBTIssuanceList
                                .Where(earlier => earlier.FirstUseDtAsSaved?.Date == issue.FirstUseDtAsSaved?.Date && earlier.CreateDt < issue.CreateDt)
                                .OrderBy(earlier => earlier.CreateDt).LastOrDefault();
                        }
                    }
                }
            }
        }
    }
}
