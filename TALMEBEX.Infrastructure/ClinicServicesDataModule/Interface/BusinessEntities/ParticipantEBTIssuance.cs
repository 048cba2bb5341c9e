using System;
using System.Xml.Serialization;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities
{
    /// <summary>
    /// The benefits of one participant for one issuance period (ISSU, REIS, RELO, or REMO for a
    /// withdrawal), with the package it came from and its foods.
    /// </summary>
    public class cParticipantEBTIssuance : cWICBusinessObject
    {
        public Guid ID { get; set; }
        public Guid Part_ID { get; set; }
        public Guid PRx_ID { get; set; }
        public Guid? SFI_ID { get; set; }
        public Guid Cln_ID { get; set; }
        public Guid DerivedProfileID { get; set; }
        public string EBTIssueTypeCd { get; set; }
        public string PackageName { get; set; }
        public string ProrationCd { get; set; }
        public DateTimeOffset? CreateDt { get; set; }
        public DateTimeOffset? CreateDtAsSaved { get; set; }
        public DateTimeOffset? FirstUseDt { get; set; }
        public DateTime? FirstUseDtAsSaved { get; set; }
        public DateTimeOffset? LastUseDt { get; set; }
        public DateTime? LastUseDtAsSaved { get; set; }
        public DateTime InsertDt { get; set; }
        public string ModifiedDate { get; set; }
        public bool NewPackage { get; set; }
        public bool Issued { get; set; }
        public bool Removed { get; set; }
        public ClientList<cParticipantEBTIssueFood> cParticipantEBTIssueFoodList { get; set; } = new ClientList<cParticipantEBTIssueFood>();

        /// <summary>The foods of the issuance as worked out from its package; not saved.</summary>
        [XmlIgnore]
        public ClientList<FIFoodQty> FoodItems { get; set; } = new ClientList<FIFoodQty>();

        /// <summary>The participant holding the issuance; set when the family is loaded.</summary>
        [XmlIgnore]
        public cParticipant ParticipantReference { get; set; }

        /// <summary>The issuance a withdrawal (REMO) or new-package reissue (REIS) replaces; found again when the family is loaded.</summary>
        [XmlIgnore]
        public cParticipantEBTIssuance OriginalIssuanceReference { get; set; }

        [XmlIgnore]
        public DateTime? CreateDtDate
        {
            get { return CreateDt?.Date; }
            set { CreateDt = DatePart.Set(CreateDt, value); }
        }

        [XmlIgnore]
        public DateTime? FirstUseDtDate
        {
            get { return FirstUseDt?.Date; }
            set { FirstUseDt = DatePart.Set(FirstUseDt, value); }
        }

        [XmlIgnore]
        public DateTime? LastUseDtDate
        {
            get { return LastUseDt?.Date; }
            set { LastUseDt = DatePart.Set(LastUseDt, value); }
        }

        /// <summary>The proration code as a number: 1 or 2 for a third or two thirds, 0 for a full package.</summary>
        public byte ProrationCodeValue
        {
            get
            {
                byte value;
                return byte.TryParse(ProrationCd?.Trim(), out value) ? value : (byte)0;
            }
        }

        /// <summary>A new, not yet issued copy with its own food lists.</summary>
        public cParticipantEBTIssuance CloneMe()
        {
            cParticipantEBTIssuance clone = (cParticipantEBTIssuance)MemberwiseClone();
            clone.isNew = true;
            clone.Issued = false;
            clone.FoodItems = new ClientList<FIFoodQty>(FoodItems);
            clone.cParticipantEBTIssueFoodList = new ClientList<cParticipantEBTIssueFood>(cParticipantEBTIssueFoodList);
            return clone;
        }
    }

    public class cParticipantEBTIssueFood
    {
        public Guid ID { get; set; }
        public Guid PEBTI_ID { get; set; }
        public Guid? PCon_ID { get; set; }
        public decimal Quantity { get; set; }
        public bool DirectShipIn { get; set; }
        public DateTimeOffset? FirstUseDt { get; set; }
        public DateTime? FirstUseDtAsSaved { get; set; }
        public DateTimeOffset? LastUseDt { get; set; }
        public DateTime? LastUseDtAsSaved { get; set; }

        [XmlIgnore]
        public DateTime? FirstUseDtDate
        {
            get { return FirstUseDt?.Date; }
            set { FirstUseDt = DatePart.Set(FirstUseDt, value); }
        }

        [XmlIgnore]
        public DateTime? LastUseDtDate
        {
            get { return LastUseDt?.Date; }
            set { LastUseDt = DatePart.Set(LastUseDt, value); }
        }
    }
}
