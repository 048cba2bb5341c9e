using System;
using System.Linq;
using System.Xml.Serialization;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;

namespace TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities
{
    /// <summary>
    /// One participation of a family member in the program: type history, certifications,
    /// applications, food packages (Rx) and EBT issuances.
    /// </summary>
    public class cParticipant
    {
        /// <summary>Children take part until their fifth birthday.</summary>
        private const int ChildMaxAgeMonths = 60;

        public Guid ID { get; set; }
        public Guid FMem_ID { get; set; }
        public Guid? MomPart_ID { get; set; }
        public int ParticipantId { get; set; }
        public int CountyId { get; set; }
        public string FullNameFirstNameFirst { get; set; }
        public DateTimeOffset? BirthDt { get; set; }
        public bool IsActiveStatus { get; set; }
        public bool Multiples { get; set; }
        public bool isAllowedRxIn { get; set; }
        public short FIIssuanceMonths { get; set; }
        public DateTime? LastFoodBenefitUseDate { get; set; }
        public cParticipantRetrieval RecentParticipantRetrieval { get; set; }
        public string EBTAccountNumber { get; set; }
        public string EBTCardNumber { get; set; }
        public bool IsClinicAlone { get; set; }
        public bool bAddAllToEBT { get; set; }
        public ClientList<cParticipantType> cParticipantTypeList { get; set; } = new ClientList<cParticipantType>();
        public ClientList<cCertification> cCertificationList { get; set; } = new ClientList<cCertification>();
        public ClientList<cApplication> cApplicationList { get; set; } = new ClientList<cApplication>();
        public ClientList<cParticipantIncFamily> cParticipantIncFamilyList { get; set; } = new ClientList<cParticipantIncFamily>();
        public ClientList<cParticipantRX> cParticipantRXList { get; set; } = new ClientList<cParticipantRX>();
        public ClientList<cParticipantBenefitRestriction> cParticipantBenefitRestrictionList { get; set; } = new ClientList<cParticipantBenefitRestriction>();
        public ClientList<cReturnedFormula> cReturnedFormulaList { get; set; } = new ClientList<cReturnedFormula>();
        public ClientList<cParticipantEBTIssuance> cParticipantEBTIssuanceList { get; set; } = new ClientList<cParticipantEBTIssuance>();

        /// <summary>Issuances taken off the participant; they are not written to the family file.</summary>
        [XmlIgnore]
        public ClientList<cParticipantEBTIssuance> cParticipantEBTIssuanceDeletedList { get; set; } = new ClientList<cParticipantEBTIssuance>();

        /// <summary>The family member this participation belongs to; set when the family is loaded.</summary>
        [XmlIgnore]
        public cFamilyMember FamilyMember { get; set; }

        /// <summary>The benefit family, set when it is loaded; used to find a mother's infants.</summary>
        internal cBenefitFamily Family { get; set; }

        /// <summary>A participant that carries only its participant number.</summary>
        public static cParticipant Empty(int participantId)
        {
            return new cParticipant { ParticipantId = participantId };
        }

        public DateTime? BirthDtDate
        {
            get { return BirthDt?.Date; }
        }

        public object FoodAlertParticipantLabel
        {
            get { return FullNameFirstNameFirst ?? string.Empty; }
        }

        public int AgeInMonths
        {
            get { return CalculateAgeInMonths(BirthDtDate, DateTime.Now.Date); }
        }

        /// <summary>Whole months from birthDate to asOf (negative when born after asOf); 0 without a birth date.</summary>
        public int CalculateAgeInMonths(DateTime? birthDate, DateTime asOf)
        {
            if (!birthDate.HasValue)
            {
                return 0;
            }
            DateTime birth = birthDate.Value.Date;
            int months = (asOf.Year - birth.Year) * 12 + asOf.Month - birth.Month;
            if (birth.AddMonths(months) > asOf.Date)
            {
                months--;
            }
            return months;
        }

        #region Participant type and breastfeeding

        /// <summary>The type record most recently recorded on or before the date.</summary>
        public cParticipantType GetLatestParticipantType(DateTime date)
        {
            return cParticipantTypeList.Where(type => type.RecordedDt.Date <= date.Date).OrderBy(type => type.RecordedDt).LastOrDefault();
        }

        public cParticipantType CurrentParticipantType
        {
            get { return GetLatestParticipantType(DateTime.Now); }
        }

        public string CurrentParticipantTypeCd
        {
            get { return CurrentParticipantType?.ParticipantTypeCD?.Trim(); }
        }

        public bool IsInfant
        {
            get { return CurrentParticipantTypeCd == "I"; }
        }

        /// <summary>The breastfeeding level recorded as of refDate (or the current one), trimmed; empty when none.</summary>
        public string GetBFLevel(DateTime refDate, DateTime startDate, DateTime lastDate)
        {
            cParticipantType type = GetLatestParticipantType(refDate) ?? CurrentParticipantType;
            return type?.BFLevelCd?.Trim() ?? string.Empty;
        }

        public bool IsExclusivelyBreastfeedingInfantOrChild
        {
            get
            {
                DateTime today = DateTime.Now.Date;
                return (CurrentParticipantTypeCd == "I" || CurrentParticipantTypeCd == "C") && GetBFLevel(today, today, today) == "FULL";
            }
        }

        /// <summary>
        /// True for a breastfeeding woman whose youngest infant in the family has reached, by
        /// firstDate, the end of her range: 12 months when fully breastfeeding, else 6 months.
        /// </summary>
        public bool IsMomBFOutOfRange(DateTime firstDate, DateTime lastDate)
        {
            if (CurrentParticipantTypeCd != "B" || Family == null)
            {
                return false;
            }
            DateTime? youngestBirth = Family.AllParticipants.Where(infant => infant.MomPart_ID == ID).Max(infant => infant.BirthDtDate);
            if (!youngestBirth.HasValue)
            {
                return false;
            }
            int rangeMonths = GetBFLevel(firstDate, firstDate, lastDate) == "FULL" ? 12 : 6;
            return CalculateAgeInMonths(youngestBirth, firstDate) >= rangeMonths;
        }

        #endregion

        #region Status

        /// <summary>Infants and children are over-aged from their fifth birthday.</summary>
        public bool get_IsOveraged(DateTime asOf)
        {
            return BirthDtDate.HasValue && (CurrentParticipantTypeCd == "I" || CurrentParticipantTypeCd == "C")
                && CalculateAgeInMonths(BirthDtDate, asOf) >= ChildMaxAgeMonths;
        }

        public bool IsOveraged
        {
            get { return get_IsOveraged(DateTime.Now.Date); }
        }

        /// <summary>Deceased when the latest certification was terminated for reason "D".</summary>
        public bool IsDeceased
        {
            get { return LatestCertification?.CurrentCertificationTerm?.CertTermReasonCd.IsEqual("D") == true; }
        }

        #endregion

        #region Certifications and applications

        /// <summary>The certification in force on the date (start to end, both inclusive), the latest started if several.</summary>
        public cCertification CertificationAsOf(DateTime date)
        {
            return cCertificationList.Where(cert => cert.StartDtToUse.Date <= date.Date && date.Date <= cert.CertificationEndDtToUse.Date)
                .OrderBy(cert => cert.StartDtToUse).LastOrDefault();
        }

        public cCertification CurrentCertification
        {
            get { return CertificationAsOf(DateTime.Now.Date); }
        }

        public cCertification LatestCertification
        {
            get { return cCertificationList.OrderBy(cert => cert.StartDtToUse).LastOrDefault(); }
        }

        public DateTime? CurrentCertificationEndDate
        {
            get { return CurrentCertification?.CertificationEndDtToUse; }
        }

        public cCertificationTermination CurrentCertificationTermination
        {
            get { return CurrentCertification?.CurrentCertificationTerm; }
        }

        public bool IsPreCertifiedApplicationType
        {
            get { return CurrentCertification?.ApplicationTypeCd.IsEqual("PREC") == true; }
        }

        /// <summary>The application most recently made on or before the date.</summary>
        public cApplication ApplicationAsOf(DateTime date)
        {
            return cApplicationList.Where(app => app.ApplicationDtToUse.Date <= date.Date).OrderBy(app => app.ApplicationDtToUse).LastOrDefault();
        }

        public cApplication GetApplication(DateTime date)
        {
            return ApplicationAsOf(date);
        }

        public cApplication CurrentApplication
        {
            get { return ApplicationAsOf(DateTime.Now.Date); }
        }

        public cApplication LatestApplicationRec
        {
            get { return cApplicationList.OrderBy(app => app.ApplicationDtToUse).LastOrDefault(); }
        }

        #endregion

        #region Packages, income family and issuances

        /// <summary>The package in force on the date: not a duplicate, the latest started if several.</summary>
        internal cParticipantRX RxAsOf(DateTime date)
        {
            return cParticipantRXList.Where(rx => !rx.DuplicateIn && rx.EffectiveBegDtToUse.Date <= date.Date
                    && (!rx.EffectiveEndDtToUse.HasValue || rx.EffectiveEndDtToUse.Value.Date >= date.Date))
                .OrderBy(rx => rx.EffectiveBegDtToUse).LastOrDefault();
        }

        public cParticipantRX CurrentParticipantRx
        {
            get { return RxAsOf(DateTime.Now.Date); }
        }

        public cParticipantIncFamily CurrentParticipantIncFamily
        {
            get { return cParticipantIncFamilyList.FirstOrDefault(); }
        }

        /// <summary>The saved, not withdrawn issuance with the latest first use date on or before today.</summary>
        public cParticipantEBTIssuance CurrentEBTIssuance
        {
            get
            {
                DateTime today = DateTime.Now.Date;
                return cParticipantEBTIssuanceList.Where(issue => !issue.isNew && issue.EBTIssueTypeCd != "REMO"
                        && issue.FirstUseDtAsSaved.HasValue && issue.FirstUseDtAsSaved.Value.Date <= today)
                    .OrderBy(issue => issue.FirstUseDtAsSaved).ThenBy(issue => issue.CreateDt).LastOrDefault();
            }
        }

        #endregion
    }

    /// <summary>The participant type (I, C, P, B, N) and breastfeeding level recorded on a date.</summary>
    public class cParticipantType
    {
        public DateTimeOffset RecordedDt { get; set; }
        public string ParticipantTypeCD { get; set; }
        public string BFLevelCd { get; set; }

        public DateTime RecordedDtDate
        {
            get { return RecordedDt.Date; }
        }
    }

    public class cCertification
    {
        public string ApplicationTypeCd { get; set; }
        public Guid? SI_ID { get; set; }
        public DateTimeOffset StartDt { get; set; }
        public DateTime CertificationEndDtToUse { get; set; }
        public DateTime CategoricalEligibilityEndDtToUse { get; set; }
        public cCertificationTermination CurrentCertificationTerm { get; set; }
        public ClientList<cCertificationSnapshot> cCertificationSnapshotList { get; set; } = new ClientList<cCertificationSnapshot>();

        public DateTime StartDtToUse
        {
            get { return StartDt.DateTime; }
        }
    }

    public class cCertificationTermination
    {
        public string CertTermReasonCd { get; set; }
        public DateTime EffectiveDtToUse { get; set; }
        public DateTimeOffset RecordedDtToUse { get; set; }
        public DateTime? ReinstateDtToUse { get; set; }
    }

    /// <summary>The proofs a family member showed for a certification.</summary>
    public class cCertificationSnapshot
    {
        public Guid FMem_ID { get; set; }
        public string ProofOfAddressCd { get; set; }
        public string ProofOfAdjunctEligCd { get; set; }
        public string ProofOfIdentityCd { get; set; }
        public string ProofOfIncCd { get; set; }
    }

    public class cApplication
    {
        public DateTime ApplicationDtToUse { get; set; }
        public bool IsVOC { get; set; }
        public DateTime? VOCBenefitStartDtToUse { get; set; }
        public DateTime? VOCBenefitEndDtToUse { get; set; }
    }

    public class cParticipantBenefitRestriction
    {
        public bool NoFoodIn { get; set; }
    }

    public class cParticipantIncFamily
    {
        public Guid IncF_ID { get; set; }
    }

    public class cParticipantRetrieval
    {
    }

    public class cReturnedFormula
    {
        public Guid PCon_ID { get; set; }
        public DateTimeOffset FirstUseDtToUse { get; set; }
        public DateTimeOffset ReturnDt { get; set; }
        public short Quantity { get; set; }
    }
}
