/*
 * Holds the services, helper objects and private checks behind food benefit issuance. The
 * CompositeUI container injects services through the setter-only properties, and derived code
 * reads them through the protected getters. Reset builds the alert, system parameter and security
 * helpers from whatever those service fields hold at the time. DetermineAvailableIssuancePeriods
 * takes the months after CurrentPeriodIssuanceDate and passes each one through
 * ValidateParticipantIssuanceDate. That check resolves the certification with
 * GetCertificationForParticipant, raises alerts for each rule that fails and returns false. The
 * surviving dates are then trimmed against pending transfers, and a benefit family refresh event
 * drops the cached income family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.SystemParameterController.Interface.Services;
using TALMEBEX.FoodRuleController.Interface.Services;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.ErrorMessageController.Interface.Services;
using TALMEBEX.CodeController.Interface.Services;
using TALMEBEX.LAClinicCountiesController.Interface.Services;
using TALMEBEX.SecurityController.Interface.Services;

using TALMEBEX.SystemAdminCSProxyService;
using TALMEBEX.LoginController.Interface.Services;
using TALMEBEX.ProfileFallbackController.Interface.Services;


namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
    public partial class FoodBenefitsIssuanceBase
    {
        #region Fields

        private const string NO_CONVERTED_PACKAGE = ("No Converted Package");

        /// <summary>
        /// Service references stay null until the ServiceDependency setters below run, and the
        /// getters return them unchecked.
        /// </summary>
        protected IClinicServicesDataModuleService _csService;
        protected ISystemParameterService _systemParmService;
        protected IFoodRuleService _foodRulesService;
        protected IErrorMessageService _errorService;

        protected ISystemAdminClinicService _systemAdminClinicService;
        protected ICodeService _codeService;
        protected ISecurityService _securityService;
        protected ILocalAgencyService _localAgencyService;
        protected ILoginService _loginService;
        protected IProfileFallbackService _profileFallbackService;

        /// <summary>
        /// Reset creates these helpers on its first call only, so each keeps the service reference
        /// it was given at that moment.
        /// </summary>
        protected SystemParamHelper _sysParams;
        protected AlertHelper _alerts;
        protected SecurityHelper _csSecurity;

        //WR24723 BEGIN: NEW METHOD FOR RETRIEVING PROFILE INFO
        protected bool? _useProfileFallback;
        //WR24723 END: NEW METHOD FOR RETRIEVING PROFILE INFO

        private cIncomeFamily _currentIncomeFamily = null;	//DE7644

        /// <summary>
        /// Lists of read-only container, product and food category records used for product
        /// lookups.
        /// </summary>
        private ClientList<cProdContainerReadOnly> _productContainers;
        private ClientList<cProductReadOnly> _products;
        private ClientList<cFoodCategoryReadOnly> _foodCategories;

        //WR 53440 - start
        private cCertificationSnapshot SnapShotVal;
        //WR 53440 - end
        private cBenefitFamilyDatasetEntity _benefitFamilyEntity;

        private decimal _cardNr;
        private bool _autoReload;
        private bool _structureErrorSaveTwice;
        private bool _entityisNull;
        #endregion

        #region Properties

        /// <summary>
        /// When the subscribe check is successful, call Benefit Family Changed to reset the current income family.
        /// </summary>
        [EventSubscription("BenefitFamilyDatasetEntityRefreshed", ThreadOption.UserInterface)]
        public void OnBenefitFamilyRefreshed(object sender, EventArgs e)
        {
            // The call is virtual, so an override in a derived class also runs when the refresh
            // event arrives on the UI thread.
            BenefitFamilyChanged();
        }

        #endregion


#region services

        /// <summary>
        /// This injection point is write-only, and no protected getter for the profile fallback
        /// service appears among the properties below.
        /// </summary>
        [ServiceDependency]
        public IProfileFallbackService ProfileFallbackService
        {
            set { _profileFallbackService = value; }
        }

        /// <summary>
        /// Each setter-only property marked ServiceDependency lets the container store the service
        /// in its field; nothing here checks for null or repeated injection.
        /// </summary>
        [ServiceDependency]
        public ISecurityService SetSecurityService
        {
            set
            {
                _securityService = value;
            }
        }
        [ServiceDependency]
        public IClinicServicesDataModuleService SetClinicService
        {
            set
            {
                _csService = value;
            }
        }

        [ServiceDependency]
        public ISystemParameterService SetSystemParamService
        {
            set
            {
                _systemParmService = value;
            }

        }

        [ServiceDependency]
        public IFoodRuleService SetFoodRuleService
        {
            set
            {
                _foodRulesService = value;
            }
        }

        [ServiceDependency]
        public IErrorMessageService SetErrorService
        {
            set
            {
                _errorService = value;
            }
        }

        [ServiceDependency]
        public ISystemAdminClinicService SetSysAdminClinicService
        {
            set
            {
                _systemAdminClinicService = value;
            }
        }

        [ServiceDependency]
        public ICodeService SetCodeService
        {
            set
            {
                _codeService = value;
            }
        }

        /// <summary>
        /// Service Dependency: Local Agency Service set
        /// </summary>
        [ServiceDependency]
        public ILocalAgencyService SetLocalAgencyService
        {
            set
            {
                _localAgencyService = value;
            }

        }

        [ServiceDependency]
        public ILoginService SetLoginService
        {
            set
            {
                _loginService = value;
            }
        }

        /// <summary>
        /// These getters return the injected fields as they are, so they yield null if injection
        /// has not happened yet.
        /// </summary>
        protected ISecurityService SecurityService
        {
            get
            {
                 return _securityService;
            }
        }
        
        protected IClinicServicesDataModuleService ClinicService
        {
            get
            {
                return _csService;
            }
        }

        protected ISystemParameterService SystemParamService
        {
            get
            {
                return _systemParmService;
            }
        }

        protected IFoodRuleService FoodRuleService
        {
            get
            {
                return _foodRulesService;
            }
        }

        protected IErrorMessageService ErrorService
        {
            get
            {
                return _errorService;
            }
        }

        protected ISystemAdminClinicService SysAdminClinicService
        {
            get
            {
                return _systemAdminClinicService;
            }
        }

        protected ICodeService CodeService
        {
            get
            {
                return _codeService;
            }
        }

        protected ILocalAgencyService LocalAgencyService
        {
            get
            {
                return _localAgencyService;
            }
        }

        protected ILoginService LoginService
        {
            get
            {
                return _loginService;
            }
        }

#endregion

        /// <summary>
        /// Repeated calls keep the existing helpers and only clear alerts. To use a newly injected
        /// service, a helper field has to be nulled before Reset runs.
        /// </summary>
        public virtual void Reset()
        {
            if (_alerts == null)
            {
                _alerts = new AlertHelper(_errorService);
            }
            if (_sysParams == null)
            {
                _sysParams = new SystemParamHelper(_systemParmService);
            }
            if (_csSecurity == null)
            {
                _csSecurity = new SecurityHelper(_securityService, "CS");
            }
            // Alerts are cleared on every call, so each validation pass starts with no leftover
            // messages.
            _alerts.ClearCurrentAlerts();
        }

        /// <summary>
        /// Sets the current income family to null.
        /// The income family resides under the Current Benefit Family, which changes with the Benefit Family changed event.
        /// </summary>
        public virtual void BenefitFamilyChanged()
        {
            // Only the cached income family is dropped here; SnapShotVal and the other cached
            // fields keep their values.
            _currentIncomeFamily = null;
        }

        /// <summary>
        /// Looks up the description, size, issuance code and category of a product container.
        /// </summary>
        /// <returns></returns>
        private bool GetProductInfo(Guid prodContainerID, out string desc, out string sizeDesc,
                                        out string issueCode, out Int16 cat, out Int16 subCat)
        {
            // The outputs default to empty strings and -1 so that callers get known values when
            // the method returns false.
            bool ret = false;
            desc = String.Empty;
            sizeDesc = String.Empty;
            issueCode = String.Empty;
            cat = -1;
            subCat = -1;

            // A match needs all three records: a container with the given ID, the product whose ID
            // equals the container's Prod_ID, and the category whose ID equals the product's
            // FC_ID. If any link is missing from the lists, the result is null and the method
            // returns false.
            var searchItem = (from foodCat in AllFoodCategories.Cast<cFoodCategoryReadOnly>()
                              from cont in AllProductContainers.Cast<cProdContainerReadOnly>()
                              where cont.ID == prodContainerID
                              from prod in AllProducts.Cast<cProductReadOnly>()
                              where prod.ID == cont.Prod_ID && foodCat.ID == prod.FC_ID
                              select new { cont, prod, foodCat }).FirstOrDefault();
            if (searchItem != null)
            {
                ret = true;
                desc = searchItem.cont.FIDc;
                // The size text is built from the container ID rather than taken from the
                // container record directly.
                sizeDesc = GetContainerSizeDescription(searchItem.cont.ID, false);
                issueCode = searchItem.prod.DecimalBasedIssuanceCd;
                cat = searchItem.foodCat.CategoryNr;
                subCat = searchItem.prod.SubCategoryNr;
            }

            return ret;
        }

        /// <summary>
        /// Determines whether the participant's certification is terminated for the issuance period
        /// starting at the given date.
        /// </summary>
        private bool CheckIfTerminated(cParticipant part, DateTime firstDate,
                                        DateTime? fromRecordedDate, out bool isDeceased)
        {
            // Returns true when a termination exists, the period starts after its effective date
            // or the reason is deceased, and no reinstatement falls within the period.
            bool ret = false;
            
            isDeceased = false;
            DateTime lastDate;
            // firstDate is passed by ref, so the later comparisons use the period start as
            // GetIssuanceDates leaves it; lastDate becomes the period's end.
            GetIssuanceDates(ref firstDate, out lastDate, false);

            //  Get certification that would be in effect as of firstDate
            cCertification cert = GetCertificationForParticipant(part, firstDate);

            cCertificationTermination term = null;
            if (cert != null)
            {
                term = cert.CurrentCertificationTerm;
            }

            //  If term exists
            if (term != null)
            {
                //  "Deceased" is the only reason we can verify at this point (others might be 
                //  reinstated at a later date.)
                isDeceased = (term.CertTermReasonCd.Trim() == "D");
                //  If testDate is after effective date or is deceased...
                if (firstDate > term.EffectiveDtToUse.Date || isDeceased)
                {
                    // go stays true unless a recorded-date cutoff is given and the termination was
                    // recorded on or before it.
                    bool go = true;
                    //  If fromRecordedDate was specified to indicate a certification that has been terminated
                    //  since date of last issuance...
                    if (fromRecordedDate.HasValue)
                    {
                        //  Only check if terminated after that date
                        go = (term.RecordedDtToUse.DateTime > fromRecordedDate.Value);
                    }
                    if (go)
                    {
                        //  If NOT reinstated OR reinstated after lastDate...
                        if (term.ReinstateDtToUse == null 
                                || term.ReinstateDtToUse.Value.Date > lastDate.Date)
                        {
                            ret = true;
                        }
                    }
                }
            }
          
            return ret;
        }

        /// <summary>
        /// Find out if the given participant has ever received benefits.     
        /// </summary>
        /// <param name="part"></param>
        /// <returns></returns>	
        private bool IsFirstIssuance(cParticipant part)
        {
            // Counts the EBT issuance records held on the participant, so the answer depends on
            // that list being loaded.
            return (part.cParticipantEBTIssuanceList.Count == 0);
        }

        /// <summary>
        /// Find out what package (if any) would apply on the given date.
        /// </summary>
        /// <param name="part"></param>
        /// <param name="lastDate"></param>
        /// <returns></returns>
        private cParticipantRX FindNewPackage(cParticipant part, DateTime lastDate)
        {
            // Keeps non-duplicate packages active on the period's last day, then takes the one
            // with the latest begin date, or null if none remain. For example, an open package
            // begun in month 1 and one covering months 3 to 6 both match a lastDate in month 4,
            // and the month 3 package wins.
            return part.cParticipantRXList.FindAll(pack =>
                        {
                            return (!pack.DuplicateIn &&
                                        pack.EffectiveBegDtToUse.Date <= lastDate.Date &&
                                        (!pack.EffectiveEndDtToUse.HasValue
                                        || pack.EffectiveEndDtToUse.Value.Date >= lastDate.Date)
                                   );
                        }).OrderBy(pack => pack.EffectiveBegDtToUse).LastOrDefault();
        }

        /// <summary>
        /// Given participant, and assume start date of CurrentAppOrRefugeeStartDate,
        ///   determine what the normal date Range would be.
        /// </summary>
        /// <param name="part"></param>
        private ClientList<DateTime> DetermineAvailableIssuancePeriods(cParticipant part)
        {
            ClientList<DateTime> recs = new ClientList<DateTime>();

            // Candidate periods are counted from the current period's issuance date, not from the
            // participant's own dates.
            DateTime fdtu = CurrentPeriodIssuanceDate;
            DateTime lastDate;
            GetIssuanceDates(ref fdtu, out lastDate, false);

            //  If particpant has certification,
            //  Return the dates greater than or equal to the participant's certification date
            if (part.CurrentCertificationEndDate != null 
                && lastDate > part.CurrentCertificationEndDate)
            {
                lastDate = (DateTime)part.CurrentCertificationEndDate;
            }

            //  The number of periods is based off of the participant's FI issuance months,
            //  plus one extra month where applicable.

            int numOfCounts = part.FIIssuanceMonths + (AddExtraMonth(part) ? 1 : 0);
            // For example, 3 issuance months plus an extra month give 4 candidates at fdtu and 1,
            // 2 and 3 months later. Each candidate is checked on its own, so a failing month does
            // not stop later ones. Zero months gives an empty list.
            for (int index = 0; index < numOfCounts; index++)
            {
                DateTime firstDateToUse = fdtu.AddMonths(index);
                // Validation runs with alerts enabled, so each rejected month can add alerts for
                // this participant.
                if (ValidateParticipantIssuanceDate(part, firstDateToUse))
                {
                    recs.Add(firstDateToUse);
                }
            }

            // The list is filtered in place after validation, so transfers can only remove dates
            // and never add them.
            ValidateDatesAgainstTransfers(recs);
            return recs;
        }

        /// <summary>
        /// When any transfer is pending, only dates present in the transfer issuance dates survive.
        /// For example, {m1, m2, m3} with transfers at {m2} leaves {m2}. With no pending transfers,
        /// the list is unchanged.
        /// </summary>
        private void ValidateDatesAgainstTransfers(List<DateTime> datesToIssue)
        {
            List<DateTime> transferDates;
            if (AnyTransfersPending)
            {
                transferDates = GetTransferDatesFromIssuances();
                //  removed valid dates that are not in the list
                datesToIssue.ToList<DateTime>().ForEach(dt =>
                {
                    if (!transferDates.Contains(dt))
                    {
                        datesToIssue.Remove(dt);
                    }
                });
            }
        }

        /// <summary>
        /// The latest issure might not be the same pacakge as what we are making now.
        /// This method will return that issuance under those circumstances.
        /// </summary>
        /// <param name="part"></param>
        /// <param name="firstDate"></param>
        /// <returns></returns>
        private cParticipantEBTIssuance FindDeletedIssuance(cParticipant part, DateTime firstDate)
        {
            // The most recent issuance is returned only when its type code is "REMO"; any other
            // type, or no issuance, gives null.
            cParticipantEBTIssuance ret = FindMostRecentIssuance(part, firstDate);
            if (ret != null && ret.EBTIssueTypeCd != "REMO")
            {
                ret = null;
            }
            return ret;
        }
        //  Added to restore the functionality that came from using the issuance month to calc the next issuance date.
        private cApplication GetApplicationForParticipant(cParticipant part, DateTime testDate)
        {
            cApplication ret = null;
            // Past test dates are moved forward to today, so an earlier period is judged by the
            // application in effect now.
            if (testDate.Date < DateTime.Now.Date)
            {
                ret = part.GetApplication(DateTime.Now.Date);
            }
            else
            {
                ret = part.GetApplication(testDate);
            }

            // If no application matches the date, the current application is used, then the latest
            // one on record.
            if (ret == null)
            {
                ret = part.CurrentApplication;
                if (ret == null)
                {
                    ret = part.LatestApplicationRec;
                }
            }
            return ret;
        }

        private cCertification GetCertificationForParticipant(cParticipant part, DateTime testDate)
        {
            cCertification ret = null;
            // This uses the same rule as the application lookup: a past date is checked as today,
            // then the code falls back to the current certification and then the latest one.
            if (testDate.Date < DateTime.Now.Date)
            {
                ret = part.CertificationAsOf(DateTime.Now.Date);
            }
            else
            {
                ret = part.CertificationAsOf(testDate);
            }

            if (ret == null)
            {
                ret = part.CurrentCertification;
                if (ret == null)
                {
                    ret = part.LatestCertification;
                }
            }
            return ret;
        }

        //------------------------------------------------------------------------------------------
        //added wrapper methods to be able to show alerts on the Additional info area
        //------------------------------------------------------------------------------------------


        /// <summary>
        /// Verifies the participant (part) for issuance on the testDate date
        /// also checks for proof types when pre-certified and restricts issuance as defined in the participant class
        /// </summary>
        /// <param name="part"></param>
        /// <param name="testFdtu"></param>
        /// <returns></returns>
        private bool ValidateParticipantIssuanceDate(cParticipant part, DateTime testFdtu, bool checkForAlerts = true)
        {
            // The checks do not return early, so every failing rule for this date raises its
            // alert; ret only ever moves from true to false.
            bool ret = true;
            // A hidden participant is still validated, but without raising any alerts.
            if (IsParticipantHidden(part))
                checkForAlerts = false;

            DateTime lastDate;
            // testFdtu may be adjusted by ref here, and lastDate marks the end of the period used
            // by the termination, VOC and package checks.
            GetIssuanceDates(ref testFdtu, out lastDate, false);

            DateTime today = DateTime.Now.Date;
            cCertification cert = GetCertificationForParticipant(part, testFdtu);
            cCertificationTermination cert_term = null;
            if (cert != null)
            {
                cert_term = cert.CurrentCertificationTerm;
            }

            // A certification without an SI_ID counts as not certified. A null certification gets
            // its own alert below and skips every later check that needs cert.
            if (cert != null && (cert.SI_ID == null || cert.SI_ID == Guid.Empty))
            {
                if (checkForAlerts)
                {
                    Alerts.Error10226NotCertified(part, testFdtu);
                }
                ret = false;
            }

            if (cert == null)
            {
                if (checkForAlerts)
                {
                    Alerts.Error10205NotCertified(part, testFdtu);
                }
                ret = false;
            }

            if (cert != null)
            {
                // A period is rejected when its start falls after the certification end date. A
                // period that starts on the end date still passes.
                if (testFdtu > cert.CertificationEndDtToUse.Date)
                {
                    if (checkForAlerts)
                    {
                        Alerts.Error10208NotEligible(part, testFdtu);
                    }
                    ret = false;
                }
            }

            if (cert != null)
            {
                if (testFdtu > cert.CategoricalEligibilityEndDtToUse.Date)
                {
                    if (checkForAlerts)
                    {
                        Alerts.Error10207NotCategoricallyEligible(part, testFdtu);
                    }
                    ret = false;
                }
            }

            if (cert_term != null)
            {
                // This follows the same termination rule as CheckIfTerminated, without the
                // deceased and recorded-date cases.
                if (testFdtu.Date > cert_term.EffectiveDtToUse.Date)
                {
                    if (cert_term.ReinstateDtToUse == null
                        || cert_term.ReinstateDtToUse.Value.Date > lastDate.Date)
                    {
                        if (checkForAlerts)
                        {
                            Alerts.Error10204Terminated(part, testFdtu, cert_term.EffectiveDtToUse.Date);
                        }
                        ret = false;
                    }
                }
            }

            #region confirm proof types for prov certifications
                // For provisional certifications, cnt starts at -1, meaning no limit. Each missing
                // proof lowers cnt to its configured maximum when that is smaller, so the tightest
                // limit wins.
                if (cert != null && cert.ApplicationTypeCd.Trim().IsEqual("PROV"))
                {
                    int cnt = -1;
                    // The snapshot that follows is fetched only when none is cached or the cached
                    // one belongs to another family member, so checks across several months for
                    // the same participant reuse one lookup.
                    GetCurrentIncomeDetermination(part);

                    //WR 53440 - start
                    if (SnapShotVal == null || SnapShotVal.FMem_ID != part.FMem_ID)
                        SnapShotVal = GetCertificationSnapshot(cert, part);
                    //WR 53440 - end

                    if (SnapShotVal != null)
                    {
                        // Income and adjunct eligibility proofs count as missing only when their
                        // code equals "MISS".
                        if (!String.IsNullOrEmpty(SnapShotVal.ProofOfIncCd)
                            && SnapShotVal.ProofOfIncCd.IsEqual("MISS"))
                        {
                            if (SysParams.ProvisionalCertificationNoProofIncomeMaxMonths < cnt
                                || cnt == -1)
                            {
                                cnt = SysParams.ProvisionalCertificationNoProofIncomeMaxMonths;
                            }
                        }

                        if (!String.IsNullOrEmpty(SnapShotVal.ProofOfAdjunctEligCd)
                            && SnapShotVal.ProofOfAdjunctEligCd.IsEqual("MISS"))
                        {
                            if (SysParams.ProvisionalCertificationNoProofAdjEligMaxMonths < cnt
                                || cnt == -1)
                            {
                                cnt = SysParams.ProvisionalCertificationNoProofAdjEligMaxMonths;
                            }
                        }

                        // Identity and address proofs count as missing when their code is null or
                        // empty.
                        if (String.IsNullOrEmpty(SnapShotVal.ProofOfIdentityCd))
                        {
                            if (SysParams.ProvisionalCertificationNoProofIDMaxMonths < cnt
                                || cnt == -1)
                            {
                                cnt = SysParams.ProvisionalCertificationNoProofIDMaxMonths;
                            }
                        }

                        if (String.IsNullOrEmpty(SnapShotVal.ProofOfAddressCd))
                        {
                            if (SysParams.ProvisionalCertificationNoProofofAddrMaxMonths < cnt
                                || cnt == -1)
                            {
                                cnt = SysParams.ProvisionalCertificationNoProofofAddrMaxMonths;
                            }
                        }
                    }
                    // The certification start is passed through GetIssuanceDates, so the
                    // provisional limit is counted from that result rather than from the raw start
                    // date.
                    DateTime startDate = cert.StartDtToUse.Date;
                    DateTime date;
                    GetIssuanceDates(ref startDate, out date, false);

                    // Provisional periods are counted in months from the certification start date.
                    // If no proof is missing, or no snapshot is found, cnt stays -1 and no period
                    // is blocked here.
                    if (cnt != -1 && testFdtu >= startDate.AddMonths(cnt))
                    {
                        if (checkForAlerts)
                        {
                            Alerts.Error10212ProvisionalCert(part, testFdtu);
                        }
                        ret = false;
                    }
                }

                // For example, with FIMaxPrecertMonthsReceive at 2 and a start on day 15, a period
                // starting exactly 2 months later still passes because the test is strictly
                // greater. This check uses the raw start date.
                if (cert != null && cert.ApplicationTypeCd.Trim().IsEqual("PREC"))
                {
                    if (testFdtu > cert.StartDtToUse.AddMonths(SysParams.FIMaxPrecertMonthsReceive))
                    {
                        if (checkForAlerts)
                        {
                            Alerts.Error10210PreCert(part, testFdtu);
                        }
                        ret = false;
                    }
                }

                // The VOC check uses the application in effect today, not the one for the tested
                // date, and blocks any period ending on or before the VOC benefit end date.
                if (cert != null && cert.ApplicationTypeCd.Trim().IsEqual("VOC"))
                {
                    //DE12454 - Start -- Get the Application to check if patrticipant is qualified for VOCNonQualified Alert
                    cApplication app = part.ApplicationAsOf(today);
                    if (app != null)
                    {
                        if (app.VOCBenefitEndDtToUse != null)
                        {
                            if (lastDate.Date <= app.VOCBenefitEndDtToUse.Value.Date)
                            {
                                if (checkForAlerts)
                                {
                                    Alerts.Error10225VOCNonQualify(part, testFdtu);
                                }
                                ret = false;
                            }
                        }
                    }
                    //DE12454 - End
                }
            #endregion

            // This package, active on the period's last day, drives both the Part B check and the
            // medical documentation check.
            cParticipantRX prx = FindNewPackage(part, lastDate);

            #region PART B Verification

            // The Part B range check is skipped for participants with zero issuance months.
            if (part.FIIssuanceMonths != 0)
            {
                if (part.IsMomBFOutOfRange(testFdtu, lastDate))
                {
                    bool errorRequired = true;
                    cParticipantEBTIssuance issue = FindMostRecentIssuance(part, testFdtu);
                    // The range alert is waived only for the current period when the most recent
                    // issuance already used this same package.
                    if (CurrentPeriodIssuanceDate.Date == testFdtu && issue != null && prx != null
                        && issue.PRx_ID == prx.ID)
                    {
                        errorRequired = false;
                    }

                    if (errorRequired)
                    {
                        if (checkForAlerts)
                        {
                            Alerts.Error10436PartBFOutOfRange(part, testFdtu);
                        }
                        ret = false;
                    }
                }
            }
            #endregion

            #region Doctor's cert.
            //Defect 12788 - Start          
            if (prx != null)
            {
               //If the Medical Documentation has expired, Alert the participant
               if (!prx.VerifyMedicalDocumentation(testFdtu))
               {
                   // Medical documentation is checked only against the package found for this
                   // period, and not at all when no package applies.
                   if (checkForAlerts)
                   {
                       Alerts.Error10440MedicalDocumentationExpired(part, prx, testFdtu);
                   }
                   ret = false;
               }                 
            }
            //Defect 12788 - End
            #endregion

            return ret;
        }

        /// <summary>
        /// Retrieves the certification snapshot of the participant's family member (WR 53440).
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="part"></param>
        /// <returns></returns>
        private cCertificationSnapshot GetCertificationSnapshot(cCertification cert, cParticipant part)
        {
            // Returns null when the clinic service was never injected or the participant or its
            // family member is null; the provisional limit then stays at -1.
            cCertificationSnapshot snapShot = null;
            if (ClinicService != null && part != null && part.FamilyMember != null)
            {
                // The lookup is keyed by the family member ID, and the certification is passed
                // along with it.
                snapShot = ClinicService.GetCertificationSnapshotByFamilyMemberId(part.FamilyMember.ID, cert);
            }
            return snapShot;
        }
    }
}
