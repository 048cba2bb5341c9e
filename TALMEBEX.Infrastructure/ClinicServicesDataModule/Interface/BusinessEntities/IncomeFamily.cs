/*
 * Declares the income-family part of a benefit family: the income family with its cards, and each
 * card's transactions, issuances, adjustments, remote issuances and processor purchase reports.
 * Stored data sits in public read-write properties that FamilyXml writes to the family file, while
 * [XmlIgnore] and get-only members are left out. Each XDate property edits only the day of its
 * stored X value through DatePart.Set. The get-only card and determination properties pick one
 * item from their lists, either by list position or by date. Classes deriving from
 * cWICBusinessObject are the records whose isNew flag the service's save clears after writing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities
{
    /// <summary>
    /// An income family (the EBT economic unit): its income determinations, EBT cards with their
    /// issuances and adjustments, undistributed food, and a pending transfer's dates.
    /// </summary>
    public class cIncomeFamily
    {
        public Guid ID { get; set; }
        public long EconomicUnitNr { get; set; }
        public DateTime? TransferAvailDtTm { get; set; }
        public DateTimeOffset? TransferAvailDtTmAsSaved { get; set; }
        public DateTime? TransferFirstUseDt { get; set; }
        public DateTimeOffset? TransferFirstUseDtAsSaved { get; set; }
        public DateTime? TransferLastUseDt { get; set; }
        public DateTimeOffset? TransferLastUseDtAsSaved { get; set; }
        /// <summary>
        /// The lists start empty and are never null after construction; because an empty list is
        /// not written, a read keeps this initial list.
        /// </summary>
        public ClientList<cIncomeDeterm> cIncomeDetermList { get; set; } = new ClientList<cIncomeDeterm>();
        public ClientList<cEBTCard> cEBTCardList { get; set; } = new ClientList<cEBTCard>();
        public ClientList<cEBTUndistributedFood> cEBTUndistributedFoodList { get; set; } = new ClientList<cEBTUndistributedFood>();
        public ClientList<cEUIssuanceRemoved> cEUIssuanceRemovedList { get; set; } = new ClientList<cEUIssuanceRemoved>();

        /// <summary>
        /// Being [XmlIgnore], this list is not stored, so it is empty again after each load of the
        /// family.
        /// </summary>
        [XmlIgnore]
        public ClientList<cEBTUndistributedFood> cEBTUndistributedFoodDeletedList { get; set; } = new ClientList<cEBTUndistributedFood>();

        /// <summary>
        /// Only TransferAvailDtTm is stored. Setting this keeps its time of day, so a value at
        /// 14:30 moved to another day stays at 14:30; a null value becomes that day at midnight,
        /// and null clears it.
        /// </summary>
        [XmlIgnore]
        public DateTime? TransferAvailDtTmDate
        {
            get { return TransferAvailDtTm?.Date; }
            set { TransferAvailDtTm = DatePart.Set(TransferAvailDtTm, value); }
        }

        [XmlIgnore]
        public DateTime? TransferFirstUseDtDate
        {
            get { return TransferFirstUseDt?.Date; }
            set { TransferFirstUseDt = DatePart.Set(TransferFirstUseDt, value); }
        }

        [XmlIgnore]
        public DateTime? TransferLastUseDtDate
        {
            get { return TransferLastUseDt?.Date; }
            set { TransferLastUseDt = DatePart.Set(TransferLastUseDt, value); }
        }

        /// <summary>The active card: the last card of the list flagged active and not hot.</summary>
        public cEBTCard CurrentActiveCard
        {
            // Picks by list position, not by date, so the order of cEBTCardList decides between
            // several active cards; null when there is none.
            get { return cEBTCardList.LastOrDefault(card => card.IsAnActiveCard && !card.IsAHotCard); }
        }

        /// <summary>The last card of the list flagged active.</summary>
        public cEBTCard MostRecentActiveCard
        {
            get { return cEBTCardList.LastOrDefault(card => card.IsAnActiveCard); }
        }

        /// <summary>The hot card: the hot-carded card, not active, with the latest hot-card transaction.</summary>
        public cEBTCard CurrentHotCard
        {
            // A card that is both hot and active is skipped here, but it can still be
            // MostRecentHotCard.
            get { return HotCards.LastOrDefault(card => !card.IsAnActiveCard); }
        }

        /// <summary>The hot-carded card with the latest hot-card transaction.</summary>
        public cEBTCard MostRecentHotCard
        {
            get { return HotCards.LastOrDefault(); }
        }

        /// <summary>The cards flagged hot, in the order they were hot-carded.</summary>
        private IOrderedEnumerable<cEBTCard> HotCards
        {
            get
            {
                // Evaluated afresh on each access. Max yields null for a card with no dated HOTC
                // transaction, and such cards sort first; OrderBy is stable, so ties keep list
                // order. Codes are trimmed, so a padded HOTC still matches.
                return cEBTCardList.Where(card => card.IsAHotCard).OrderBy(card => card.cEBTCardTransactionList
                    .Where(tran => tran.EBTTransactionTypeCd.Trim() == "HOTC").Max(tran => tran.TransactionDt));
            }
        }

        /// <summary>The card number of the most recent active card (0 without one), for look-ups by card number.</summary>
        public decimal CardNr
        {
            // Uses the most recent active card even when it is hot, unlike CurrentActiveCard.
            get { return MostRecentActiveCard != null ? MostRecentActiveCard.CardNr : 0M; }
        }

        /// <summary>The income determination recorded last, on or before now.</summary>
        public cIncomeDeterm CurrentIncomeDeterm
        {
            // Determinations recorded after now are ignored; for equal dates the later one in the
            // list wins, since OrderBy is stable; null when none qualifies.
            get { return cIncomeDetermList.Where(determ => determ.RecordedDtToUse <= DateTimeOffset.Now).OrderBy(determ => determ.RecordedDtToUse).LastOrDefault(); }
        }

        /// <summary>A new list, each call, of the most recent transaction of each card.</summary>
        public ClientList<cEBTCardTransaction> MostRecentTransactionList
        {
            get
            {
                // Cards without transactions are skipped, so the result can be shorter than
                // cEBTCardList. An undated transaction sorts before dated ones and is picked only
                // when none is dated; among equal dates the later one in the list wins.
                return new ClientList<cEBTCardTransaction>(cEBTCardList
                    .Where(card => card.cEBTCardTransactionList.Count > 0)
                    .Select(card => card.cEBTCardTransactionList.OrderBy(tran => tran.TransactionDt).Last()));
            }
        }
    }

    public class cIncomeDeterm
    {
        /// <summary>
        /// CurrentIncomeDeterm compares this with DateTimeOffset.Now, so the offset is taken into
        /// account.
        /// </summary>
        public DateTimeOffset RecordedDtToUse { get; set; }
    }

    /// <summary>An EBT card of an income family, flagged active or hot (reported lost or stolen).</summary>
    public class cEBTCard
    {
        public Guid ID { get; set; }
        public decimal CardNr { get; set; }
        /// <summary>
        /// The two flags are independent; a card can be active and hot at once, and
        /// CurrentActiveCard and CurrentHotCard both exclude such a card.
        /// </summary>
        public bool IsAnActiveCard { get; set; }
        public bool IsAHotCard { get; set; }
        public ClientList<cEBTCardTransaction> cEBTCardTransactionList { get; set; } = new ClientList<cEBTCardTransaction>();
        public ClientList<cEBTIssuance> cEBTIssuanceList { get; set; } = new ClientList<cEBTIssuance>();
        public ClientList<cEBTAdjustmentTransaction> cEBTAdjustmentTransactionList { get; set; } = new ClientList<cEBTAdjustmentTransaction>();
        public ClientList<cEBTRemoteIssuance> cEBTRemoteIssuanceList { get; set; } = new ClientList<cEBTRemoteIssuance>();
        public ClientList<cARFD4> cARFD4List { get; set; } = new ClientList<cARFD4>();

        [XmlIgnore]
        public ClientList<cEBTIssuance> cEBTIssuanceDeletedList { get; set; } = new ClientList<cEBTIssuance>();

        [XmlIgnore]
        public ClientList<cEBTAdjustmentTransaction> cEBTAdjustmentTransactionDeletedList { get; set; } = new ClientList<cEBTAdjustmentTransaction>();

        /// <summary>The card number in groups of four digits.</summary>
        public string DisplayCardNr
        {
            // ToString("0") rounds to a whole number, and the pattern adds a space after every
            // four characters that are not at the end: 1234567890 becomes 1234 5678 90.
            get { return Regex.Replace(CardNr.ToString("0"), ".{4}(?!$)", "$0 "); }
        }
    }

    /// <summary>An event in a card's life, such as HOTC (hot-carded).</summary>
    public class cEBTCardTransaction
    {
        public Guid EBTC_ID { get; set; }
        public string EBTTransactionTypeCd { get; set; }
        public DateTimeOffset? HotCardEffectiveDt { get; set; }
        public DateTimeOffset? TransactionDt { get; set; }
        public DateTimeOffset? TransactionDtAsSaved { get; set; }
    }

    /// <summary>One write of benefits to a card: the issued foods and the unique issuance numbers of their periods.</summary>
    public class cEBTIssuance : cWICBusinessObject
    {
        public Guid ID { get; set; }
        public Guid EBTC_ID { get; set; }
        public string EBTIssueTypeCd { get; set; }
        public string EBTMailedReasonCd { get; set; }
        /// <summary>
        /// The save gives every issuance whose isNew is true one shared save time here, so
        /// issuances inserted by the same save have equal values.
        /// </summary>
        public DateTime InsertDt { get; set; }
        public Guid InsertStfpID { get; set; }
        public DateTimeOffset IssueDt { get; set; }
        public DateTimeOffset IssueDtAsSaved { get; set; }
        public string ProrationOverrideCd { get; set; }
        public string ProrationReissueOverrideCd { get; set; }
        public string ReadCardContentsXML { get; set; }
        public DateTimeOffset? SendDt { get; set; }
        public string SendFileNm { get; set; }
        public ClientList<cEBTIssuedFood> cEBTIssuedFoodList { get; set; } = new ClientList<cEBTIssuedFood>();
        /// <summary>
        /// The save numbers each unique issuance whose number is null or not positive after the
        /// family's highest: with 41 as the highest, two unnumbered ones get 42 and 43.
        /// </summary>
        public ClientList<cEBTUniqueIssuance> cEBTUniqueIssuanceList { get; set; } = new ClientList<cEBTUniqueIssuance>();

        /// <summary>
        /// Not stored, like the other deleted lists.
        /// </summary>
        [XmlIgnore]
        public ClientList<cEBTUniqueIssuance> cEBTUniqueIssuanceDeletedList { get; set; } = new ClientList<cEBTUniqueIssuance>();

        /// <summary>
        /// Reads the day in IssueDt's own offset, as DateTimeOffset.Date does, not the day in local
        /// time.
        /// </summary>
        [XmlIgnore]
        public DateTime IssueDtDate
        {
            get { return IssueDt.Date; }
            set { IssueDt = DatePart.Set(IssueDt, value); }
        }
    }

    public class cEBTIssuedFood
    {
        public Guid ID { get; set; }
        public Guid EBTI_ID { get; set; }
        public Guid? PCon_ID { get; set; }
        public decimal Quantity { get; set; }
        public bool DirectShipIn { get; set; }
        public DateTime FirstUseDt { get; set; }
        public DateTimeOffset FirstUseDtAsSaved { get; set; }
        public DateTime LastUseDt { get; set; }
        public DateTimeOffset LastUseDtAsSaved { get; set; }

        /// <summary>
        /// The result takes its DateTimeKind from the date passed in, not from FirstUseDt.
        /// </summary>
        [XmlIgnore]
        public DateTime FirstUseDtDate
        {
            get { return FirstUseDt.Date; }
            set { FirstUseDt = DatePart.Set(FirstUseDt, value); }
        }

        [XmlIgnore]
        public DateTime LastUseDtDate
        {
            get { return LastUseDt.Date; }
            set { LastUseDt = DatePart.Set(LastUseDt, value); }
        }

        /// <summary>
        /// MemberwiseClone gives a full copy here because every property is a value or a string;
        /// the copy keeps the same ID.
        /// </summary>
        public cEBTIssuedFood CloneMe()
        {
            return (cEBTIssuedFood)MemberwiseClone();
        }
    }

    /// <summary>The unique benefit number the EBT processor gave one period of an issuance.</summary>
    public class cEBTUniqueIssuance
    {
        public Guid ID { get; set; }
        public Guid EBTI_ID { get; set; }
        /// <summary>
        /// Null or a value not above zero means not yet numbered, and the save then fills it in.
        /// </summary>
        public long? UniqueIssuanceNr { get; set; }
        public DateTime FirstUseDt { get; set; }
        public DateTimeOffset FirstUseDtAsSaved { get; set; }

        [XmlIgnore]
        public DateTime FirstUseDtDate
        {
            get { return FirstUseDt.Date; }
            set { FirstUseDt = DatePart.Set(FirstUseDt, value); }
        }

        /// <summary>
        /// The copy keeps ID and EBTI_ID unchanged.
        /// </summary>
        public cEBTUniqueIssuance CloneMe()
        {
            return (cEBTUniqueIssuance)MemberwiseClone();
        }
    }

    /// <summary>A change of the benefits on a card outside an issuance (TransTypeCd B2I, MAN, CRDB...).</summary>
    public class cEBTAdjustmentTransaction : cWICBusinessObject
    {
        public Guid ID { get; set; }
        public Guid EBTC_ID { get; set; }
        public string ManAdjReason { get; set; }
        public string ManAdjReasonCd { get; set; }
        public string ReadCardContentsXML { get; set; }
        public DateTimeOffset? SendDt { get; set; }
        public string SendFileNm { get; set; }
        public string TransTypeCd { get; set; }
        public DateTimeOffset? TransactionDt { get; set; }
        public DateTimeOffset? TransactionDtAsSaved { get; set; }
        /// <summary>
        /// Unlike UniqueIssuanceNr, the save does not assign this number.
        /// </summary>
        public long UniqueNr { get; set; }
        public ClientList<cEBTAdjustmentFood> cEBTAdjustmentFoodList { get; set; } = new ClientList<cEBTAdjustmentFood>();

        /// <summary>
        /// A null date clears TransactionDt. A date set while TransactionDt is null gives that day
        /// at midnight, with the local offset unless the date is UTC.
        /// </summary>
        [XmlIgnore]
        public DateTime? TransactionDtDate
        {
            get { return TransactionDt?.Date; }
            set { TransactionDt = DatePart.Set(TransactionDt, value); }
        }
    }

    public class cEBTAdjustmentFood
    {
        public Guid ID { get; set; }
        public Guid EBTA_ID { get; set; }
        public Guid? PCon_ID { get; set; }
        public Guid? Prod_ID { get; set; }
        public decimal? Quantity { get; set; }
        public DateTime? FirstUseDt { get; set; }
        public DateTime? FirstUseDtAsSaved { get; set; }
        public DateTime? LastUseDt { get; set; }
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

    /// <summary>Food of an income family bought or kept back and not yet distributed (direct ship, formula).</summary>
    public class cEBTUndistributedFood : cWICBusinessObject
    {
        public Guid ID { get; set; }
        public Guid IncF_ID { get; set; }
        public Guid PCon_ID { get; set; }
        public decimal Quantity { get; set; }
        public decimal ReturnedQty { get; set; }
        public DateTime FirstUseDt { get; set; }
        public DateTimeOffset FirstUseDtAsSaved { get; set; }

        [XmlIgnore]
        public DateTime FirstUseDtDate
        {
            get { return FirstUseDt.Date; }
            set { FirstUseDt = DatePart.Set(FirstUseDt, value); }
        }
    }

    public class cEBTRemoteIssuance
    {
        public string StatusCd { get; set; }
        public ClientList<cEBTRemoteIssuedFood> cEBTRemoteIssuedFoodList { get; set; } = new ClientList<cEBTRemoteIssuedFood>();
    }

    public class cEBTRemoteIssuedFood
    {
        /// <summary>
        /// Unlike the XDate properties elsewhere, this is a stored value with no full-time
        /// counterpart.
        /// </summary>
        public DateTime? FirstUseDtDate { get; set; }
    }

    /// <summary>A state food instrument item taken off an income family's issuance for a period.</summary>
    public class cEUIssuanceRemoved
    {
        public Guid? SFI_ID { get; set; }
        public DateTimeOffset? CreateDt { get; set; }
        public DateTimeOffset? CreateDtAsSaved { get; set; }
        public DateTime? FirstUseDtAsSaved { get; set; }
    }

    /// <summary>A purchase transaction the EBT processor reported for a card.</summary>
    public class cARFD4
    {
        public DateTime LocalTxnDtTime { get; set; }
        public DateTimeOffset LocalTxnDtTimeAsSaved { get; set; }
        public ClientList<cARFE2> cARFE2List { get; set; } = new ClientList<cARFE2>();
    }

    public class cARFE2
    {
        public short CategoryNr { get; set; }
        public short SubCategoryNr { get; set; }
        public decimal PurchasedUnits { get; set; }
    }
}
