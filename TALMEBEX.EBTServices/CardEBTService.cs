/*
 * Keeps the EBT card state for the current family and moves benefits between issuance items and
 * card benefit data through the event broker. Reads, writes and card checks are done by publishing
 * events, online or offline as SysParams selects. Subscriber handlers set _lastCallSuccessful,
 * _lastOnlineResult and _lastReadBenefits, and the code reads those fields right after each
 * publish. ReadActiveCard turns read benefit data into a dictionary keyed by IssuanceDates and
 * cached in _itemsOnCard. WriteActiveCard merges ItemsToIssue or ItemsToTransfer with the cached
 * card contents, converts them to BenefitsData, writes them, then rebuilds the expected card
 * contents without reading again. Reset clears the per-family state between families.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;

using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.ClinicServicesDataModule.Interface;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.LAClinicCountiesController.Interface;
using TALMEBEX.LAClinicCountiesController.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.CodeController.Interface;
using TALMEBEX.LoginController.Interface;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using EDISDataDefinitions;

namespace TALMEBEX.EBTServices
{

    public class CardEBTService : FoodBenefitsIssuanceBase, ICardEBTService
    {
        #region Private Members

        /// <summary>
        /// Used by NewBenefitData to write StartDate, EndDate and IssueDate. Reading those fields
        /// back uses Convert.ToDateTime rather than this format.
        /// </summary>
        const string FORMAT_BENEFIT_DATE = "yyyy/MM/dd";
        /// <summary>
        /// Used both to write IssueTime and to parse it back with ParseExact in
        /// ConvertBenefitDataToIssuanceItem, so 14:05 is stored as "1405" and read back with zero
        /// seconds.
        /// </summary>
        const string FORMAT_BENEFIT_TIME = "HHmm";

        /// <summary>
        /// Set by the card-reader and online result subscribers and by the read and write methods.
        /// Each public read or write reports its outcome through this field.
        /// </summary>
        private bool _lastCallSuccessful = false;
        /// <summary>
        /// Last online result code. WriteToActiveCard sets "S" when it starts with an active card
        /// and "A" when there is none. SendFileToUse, SendDateToUse and
        /// SetAdjustmentSendFileAndDate only act on "S".
        /// </summary>
        private string _lastOnlineResult = string.Empty;

        /// <summary>
        /// Benefits as last read from the card, replaced by the GetCardReadBenefitList subscriber
        /// or rebuilt by GetLatestBenefits after a successful write. XMLForCard,
        /// UniqueBenefitIDsByDate and LatestBenefits read from it.
        /// </summary>
        private ClientList<BenefitsData> _lastReadBenefits;

		/// <summary>
		/// Cache of the card contents keyed by period. Null means not read yet, and the ItemsOnCard
		/// getter then reads the card on first use.
		/// </summary>
		private Dictionary<IssuanceDates, ClientList<IssuanceItem>> _itemsOnCard;
        /// <summary>
        /// Items the caller wants written. WriteToActiveCard uses this dictionary unless
        /// forTransfer is set, and then it uses _itemsToTransfer.
        /// </summary>
        private Dictionary<IssuanceDates, ClientList<IssuanceItem>> _itemsToIssue;
        private Dictionary<IssuanceDates, ClientList<IssuanceItem>> _itemsToTransfer;

        /// <summary>
        /// Periods touched by the last write, filled by GetPeriodsForLastWrite and kept sorted by
        /// FirstDate.
        /// </summary>
        private List<IssuanceDates> _periodsForLastWrite;

        /// <summary>
        /// Issuance timestamp that is fixed lazily. After the first read of CurrentIssuanceDateTime
        /// it keeps the same value until Reset or the setter changes it.
        /// </summary>
        private DateTime? _currentIssuanceDateTime;

        /// <summary>
        /// True when HasCardBeenRead skipped a real offline read and left an empty cache.
        /// GetBenefitsToWrite then forces a real read before it merges card contents.
        /// </summary>
        private bool _didNotReadCard = false;
        /// <summary>
        /// Null until ReadActiveCard runs. In online mode HasCardBeenRead only checks whether a
        /// value is present, so there even a failed read counts as read.
        /// </summary>
        private bool? _cardReadSuccessfuly = null;

        /// <summary>
        /// Answer from the compare popup. CompareItemsResponseEventHandler sets it, and
        /// VerifyIssuance reads it right after raising CompareItemsPopUp.
        /// </summary>
        private bool _verifyIssuanceAccept = false;

        #endregion

        #region Eventsubscribers

        /// <summary>
        /// Receives the user's answer to the popup raised by CallCompareItemsPopUp.
        /// </summary>
        [EventSubscription("CompareItemsResponse", Thread = ThreadOption.UserInterface)]
        public void CompareItemsResponseEventHandler(object sender, EventArgs<bool> e)
        {
            this.VerifyIssuanceAccept = e.Data;
        }

        /// <summary>
        /// Offline reader outcome. VerifyActiveCardInReader and the offline read and write paths
        /// read _lastCallSuccessful right after they publish.
        /// </summary>
        [EventSubscription("CardReaderTransactionSuccess", Thread = ThreadOption.UserInterface)]
        public void OfflineCardTransactionResult(object sender, EventArgs<bool> e)
        {
            this._lastCallSuccessful = e.Data;
        }

		/// <summary>
		/// Stores the benefits returned by a card read. ReadActiveCard converts this list once its
		/// publish returns.
		/// </summary>
		[EventSubscription("GetCardReadBenefitList", Thread = ThreadOption.UserInterface)]
		public void GetCardReadBenefitList(object sender, EventArgs<List<BenefitsData>> e)
		{
			this._lastReadBenefits = new ClientList<BenefitsData>(e.Data);
		}

        [EventSubscription("OnlineCardTransactionResult", Thread = ThreadOption.UserInterface)]
        public void OnlineCardTransactionResult(object sender, EventArgs<string> e)
        {
            this._lastOnlineResult = e.Data;
            // Any code other than "A" counts as success, so "S" gives true and "A" gives false.
            this._lastCallSuccessful = this._lastOnlineResult != "A";
        }

        #endregion

        #region Eventpublishers

        /// <summary>
        /// Raised by CallCompareItemsPopUp with the forTransfer flag. The answer comes back through
        /// the CompareItemsResponse subscription.
        /// </summary>
        [EventPublication("CompareItemsPopUp", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool>> CompareItemsPopUp;

        [EventPublication("GetCardStatus", PublicationScope.Global)]
        public event EventHandler<EventArgs<string>> OnGetCardStatusOffline;

        [EventPublication("ReadBenefits", PublicationScope.Global)]
        public event EventHandler<EventArgs<long, cIncomeFamily, string, bool>> OnReadBenefitsOnline;

        [EventPublication("UpdateBenefits", PublicationScope.Global)]
        public event EventHandler<EventArgs<long, cBenefitFamily, string, List<BenefitsData>, string, string>> OnWriteBenefitsOnline;

        [EventPublication("ReadBenefitsFromCard", PublicationScope.Global)]
        public event EventHandler<EventArgs<string, bool>> OnReadBenefitsOffline;

        [EventPublication("WriteBenefitsToCard", PublicationScope.Global)]
        public event EventHandler<EventArgs<string, List<bool>, List<BenefitsData>, cIncomeFamily, cFamilyClinic>> OnWriteBenefitsOffline;

        /// <summary>
        /// Each Before event carries a flag that starts as true. A subscriber that sets it to false
        /// stops that read or write step from running.
        /// </summary>
        [EventPublication("BeforeReadFromCardOffline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool>> OnBeforeReadFromCardOffline;

        [EventPublication("BeforeReadFromCardOnline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool>> OnBeforeReadFromCardOnline;

        [EventPublication("AfterReadFromCardOffline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool>> OnAfterReadFromCardOffline;
        
        [EventPublication("AfterReadFromCardOnline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool, string>> OnAfterReadFromCardOnline;

        [EventPublication("BeforeWriteCardOffline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool>> OnBeforeWriteToCardOffline;

        /// <summary>
        /// The CardEBTWriteStep value tells subscribers whether the void step or the write step is
        /// about to run.
        /// </summary>
        [EventPublication("BeforeWriteToCardOnline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool, CardEBTWriteStep>> OnBeforeWriteToCardOnline;

        [EventPublication("AfterWriteToCardOffline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool>> OnAfterWriteToCardOffline;

        [EventPublication("AfterWriteToCardOnline", PublicationScope.Global)]
        public event EventHandler<EventArgs<bool, string, CardEBTWriteStep>> OnAfterWriteToCardOnline;

        [EventPublication("ResendBenefits", PublicationScope.Global)]
        public event EventHandler<EventArgs<Guid,long>> OnResendBenefits;

        #endregion

        #region Public Methods and Properties

        cIncomeFamily ICardEBTService.CurrentIncomeFamily
        {
            get { return base.CurrentIncomeFamily; }
            set { base.CurrentIncomeFamily = value; }
        }

        public bool LastCallSuccessful
        {
            get { return _lastCallSuccessful; }
        }

        public string LastOnlineResult
        {
            get { return _lastOnlineResult; }
        }

        /// <summary>
        /// Publishes the resend request with 1002 as the starting value of Second. After the
        /// subscribers run it returns Second, so a subscriber can replace that value.
        /// </summary>
        public long ResendBenefits()
        {
			EventArgs<Guid, long> eargs = new EventArgs<Guid, long>(this.CurrentIncomeFamily.ID, 1002L);
			eargs.First = this.CurrentIncomeFamily.ID;
			this.OnResendBenefits(this, eargs);
			return eargs.Second;
        }

        public cEBTCard CardUsed
        {
            get { return base.MostRecentActiveCard; }
        }

        /// <summary>
        /// Takes the first last-read period whose start matches fdtu by date only and returns its
        /// unique benefit IDs. Returns an empty list when nothing was read or no period matches.
        /// </summary>
        public List<long> UniqueBenefitIDsByDate(DateTime fdtu)
        {
            List<long> results = new List<long>();
            if (this._lastReadBenefits != null && this._lastReadBenefits.Count > 0)
            {
                BenefitsData dataFound = this._lastReadBenefits.Find(bd => Convert.ToDateTime(bd.StartDate).Date == fdtu.Date);
                if (dataFound != null)
                {
                    results.AddRange(dataFound.AllUniqueBenefitIDs);
                }
            }
            return results;
        }

        /// <summary>
        /// Before any write this returns a new empty list rather than null. That list is not
        /// stored, so adding to it keeps nothing.
        /// </summary>
        public List<IssuanceDates> PeriodsForLastWrite
        {
            get
            {
                if (this._periodsForLastWrite == null)
                {
                    return new List<IssuanceDates>();
                }
                return this._periodsForLastWrite;
            }
        }

		/// <summary>
		/// Null before any read and after Reset. ReadActiveCard sets it to an empty list before it
		/// reads.
		/// </summary>
		public ClientList<BenefitsData> LatestBenefits
		{
			get
			{
				return this._lastReadBenefits;
			}
        }

        /// <summary>
        /// Only offline mode with an active card checks the reader. In any other case the result is
        /// false. The answer is whatever the card-status subscriber left in _lastCallSuccessful.
        /// </summary>
        public bool VerifyActiveCardInReader()
        {
            bool result = false;

            if (base.MostRecentActiveCard != null && base.SysParams.IsDeliveryModeOffline)
            {
                this.VerifyActiveCardOffline();
                result = this._lastCallSuccessful;
            }
            return result;
        }

        /// <summary>
        /// Clears the result fields first, so a skipped or cancelled read returns false with an
        /// empty dictionary. The Before event can cancel the read, and the After event reports the
        /// outcome and, online, the result code.
        /// </summary>
        public bool ReadActiveCard(out Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemDict)
        {
            _lastCallSuccessful = false;
            _lastOnlineResult = string.Empty;
            _lastReadBenefits = new ClientList<BenefitsData>();

            if (base.MostRecentActiveCard != null)
            {
                if (base.SysParams.IsDeliveryModeOnline)
                {
                    EventArgs<bool> args = new EventArgs<bool>(true);
                    this.OnBeforeReadFromCardOnline(this, args);
                    if (args.Data)
                    {
                        this.ReadActiveOnlineBenefits();
                        this.OnAfterReadFromCardOnline(this, new EventArgs<bool, string>(this._lastCallSuccessful, this._lastOnlineResult));
                    }
                }
                else
                {
                    EventArgs<bool> args = new EventArgs<bool>(true);
                    this.OnBeforeReadFromCardOffline(this, args);
                    if (args.Data)
                    {
                        this.ReadActiveOfflineBenefits();
                        this.OnAfterReadFromCardOffline(this, new EventArgs<bool>(this._lastCallSuccessful));
                    }
                }
            }

            // Runs even when there is no active card or the read was cancelled, and then gives an
            // empty dictionary.
            itemDict = this.ConvertBenefitDataToIssuanceItem(_lastReadBenefits);
            // Recorded so CardReadSuccessfully and HasCardBeenRead can answer later without
            // another read.
            _cardReadSuccessfuly = _lastCallSuccessful;

            return _lastCallSuccessful;
        }

        /// <summary>
        /// Writes ItemsToIssue, or ItemsToTransfer when forTransfer is true, to the active card.
        /// Online, periods to void go first as transaction type "003". The new benefits go as "001"
        /// only when the void step succeeded or had nothing to send. Offline, one write is
        /// published, and a failed write falls back to VerifyIssuance. An exception is returned in
        /// ste and the call returns false instead of throwing.
        /// </summary>
        public bool WriteToActiveCard(out Exception ste, bool forTransfer = false)
        {
            ste = null;

            if (base.MostRecentActiveCard == null)
            {
                _lastCallSuccessful = false;
                // With no active card the call fails with result "A" and nothing is published.
                _lastOnlineResult = "A";
            }
            else
            {
                _lastCallSuccessful = true;
                _lastOnlineResult = "S";
                ClientList<BenefitsData> itemsToWrite = null;
                ClientList<BenefitsData> voidedItemsToWrite = null;
                bool voidWritten = false;
                bool itemsWritten = false;
                Dictionary<IssuanceDates, ClientList<IssuanceItem>> dictToUse = null;
                if (forTransfer)
                {
                    dictToUse = this.ItemsToTransfer;
                }
                else
                {
                    dictToUse = this.ItemsToIssue;
                }

                try
                {
                    if (base.SysParams.IsDeliveryModeOnline)
                    {
                        // Both steps share one timestamp taken to the millisecond. Appending "3"
                        // for the void step and "1" for the write step gives each step its own
                        // transaction id.
                        string transactionId = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                        voidedItemsToWrite = this.CreateVoidListOnline();
                        if (voidedItemsToWrite.Count > 0)
                        {
                            EventArgs<bool, CardEBTWriteStep> eArgs = new EventArgs<bool, CardEBTWriteStep>(true, CardEBTWriteStep.cepVoidingBenefits);
                            this.OnBeforeWriteToCardOnline(this, eArgs);
                            if (eArgs.First)
                            {
                                this.WriteActiveOnlineBenefits(voidedItemsToWrite, "003", transactionId + "3");
                                this.OnAfterWriteToCardOnline(this, new EventArgs<bool, string, CardEBTWriteStep>(this._lastCallSuccessful, this._lastOnlineResult, CardEBTWriteStep.cepVoidingBenefits));
                                voidWritten = this._lastCallSuccessful;
                            }
                        }
                        else
                        {
                            // Nothing to void counts as a successful void, so the write step still
                            // runs.
                            voidWritten = true;
                        }

                        if (voidWritten)
                        {
                            // Online, only the chosen dictionary's items are converted, because
                            // forTransfer is passed as false here and merging happens offline
                            // only.
                            itemsToWrite = this.GetBenefitsToWrite(dictToUse, false);
                            if (itemsToWrite.Count > 0)
                            {
                                EventArgs<bool, CardEBTWriteStep> eArgs = new EventArgs<bool, CardEBTWriteStep>(true, CardEBTWriteStep.cepWritingBenefits);
                                this.OnBeforeWriteToCardOnline(this, eArgs);
                                if (eArgs.First)
                                {
                                    this.WriteActiveOnlineBenefits(itemsToWrite, "001", transactionId + "1");
                                    itemsWritten = this._lastCallSuccessful;
                                }
                            }
                            else
                            {
                                // An empty online write is treated as success.
                                itemsWritten = true;
                            }
                        }
                    }
                    else
                    {
                        // Offline, the list holds the new periods, the other valid periods already
                        // on the card and void entries for the remaining card periods, so the card
                        // is rewritten in one call.
                        itemsToWrite = this.GetBenefitsToWrite(dictToUse, forTransfer);
                        if (itemsToWrite.Count > 0)
                        {
                            EventArgs<bool> eArgs = new EventArgs<bool>(true);
                            this.OnBeforeWriteToCardOffline(this, eArgs);
                            if (eArgs.Data)
                            {
                                this.WriteActiveOfflineBenefits(itemsToWrite);
                                itemsWritten = this._lastCallSuccessful;

                                if (!itemsWritten)
                                {
                                    // When the writer reports failure, the card is read again and
                                    // the user compares the items. The user's acceptance becomes
                                    // the write result.
                                    itemsWritten = this.VerifyIssuance(forTransfer);
                                }
                            }
                        }
                        else
                        {
                            itemsWritten = true;
                            _lastCallSuccessful = true;
                        }
                    }

                    // A cancelled Before event leaves itemsWritten false, so the call then reports
                    // failure.
                    _lastCallSuccessful = itemsWritten;
                    // Runs after failed writes too. Online, itemsToWrite is still null when the
                    // void step failed or was cancelled, and GetPeriodsForLastWrite accepts that
                    // null.
                    GetPeriodsForLastWrite(itemsToWrite, voidedItemsToWrite, dictToUse, forTransfer);

                    if (_lastCallSuccessful && itemsToWrite != null)
                    {
                        // The card is not read again. The expected contents are built from the
                        // last read plus what was voided and written, and the cache is updated to
                        // match.
                        ClientList<BenefitsData> newReadData = GetLatestBenefits(itemsToWrite, voidedItemsToWrite);

                        _itemsOnCard = this.ConvertBenefitDataToIssuanceItem(newReadData);
                        _lastReadBenefits = newReadData;
                    }

                    // The online void step raised its own After event above. This one reports the
                    // write step, or the offline write.
                    if (itemsWritten)
                    {
                        if (base.SysParams.IsDeliveryModeOnline)
                        {
                            OnAfterWriteToCardOnline(this, new EventArgs<bool, string, CardEBTWriteStep>(
                                _lastCallSuccessful, _lastOnlineResult, CardEBTWriteStep.cepWritingBenefits));
                        }
                        else
                        {
                            OnAfterWriteToCardOffline(this, new EventArgs<bool>(_lastCallSuccessful));
                        }
                    }
                }
                catch (Exception ex)
                {
                    ste = ex;
                    _lastCallSuccessful = false;
                }
            }
            return this._lastCallSuccessful;
        }

        /// <summary>
        /// Builds the card contents expected after a successful write, without reading the card
        /// again. It starts from the last read, drops every period that was voided, then replaces
        /// or appends each written period matched by start date. The result is ordered newest
        /// first. If nothing was read before, it starts from an empty card.
        /// </summary>
        private ClientList<BenefitsData> GetLatestBenefits(ClientList<BenefitsData> writeBenefits, ClientList<BenefitsData> voidBenefits)
        {
            ClientList<BenefitsData> result = new ClientList<BenefitsData>();
            // Lets a write that follows no read start from an empty card.
            this._lastReadBenefits = this._lastReadBenefits ?? new ClientList<BenefitsData>();

            if (this._lastReadBenefits != null)
            {
                ClientList<BenefitsData> realVoids = new ClientList<BenefitsData>();
                ClientList<BenefitsData> realWrites = new ClientList<BenefitsData>();

                if (base.SysParams.IsDeliveryModeOffline)
                {
                    if (writeBenefits != null && writeBenefits.Count > 0)
                    {
                        foreach (BenefitsData benefit in writeBenefits)
                        {
                            // Offline void entries are single-item lists with code "1" (see
                            // PrepareBenefitsData), so they remove a period instead of writing
                            // one.
                            if (benefit.ItemCode.Count == 1 && benefit.ItemCode[0] == "1")
                            {
                                realVoids.Add(benefit);
                            }
                            else
                            {
                                realWrites.Add(benefit);
                            }
                        }
                    }
                    // A card period that starts in year 2000 is also dropped from the expected
                    // contents. ValidateExistingBenefitsData skips such periods offline as well.
                    BenefitsData voidData = this._lastReadBenefits.Find(bb => Convert.ToDateTime(bb.StartDate).Year == 2000);
                    if (voidData != null)
                    {
                        realVoids.Add(voidData);
                    }
                }
                else
                {
                    if (voidBenefits != null && voidBenefits.Count > 0)
                    {
                        realVoids.AddRange(voidBenefits);
                    }
                    if (writeBenefits != null && writeBenefits.Count > 0)
                    {
                        realWrites.AddRange(writeBenefits);
                    }
                }

                result.AddRange(this._lastReadBenefits);
                if (realVoids.Count > 0)
                {
                    // Matching compares the whole parsed StartDate, so a void removes every read
                    // period with that same start.
                    result.RemoveAll(bb => realVoids.Exists(vv => Convert.ToDateTime(vv.StartDate) == Convert.ToDateTime(bb.StartDate)));
                }

                if (realWrites.Count > 0)
                {
                    foreach (BenefitsData bene in realWrites)
                    {
                        // Each written period appears only once. A start date already on the card
                        // has its entry replaced in place, and a new start date is appended.
                        BenefitsData found = result.Find(bb => Convert.ToDateTime(bb.StartDate) == Convert.ToDateTime(bene.StartDate));
                        if (found != null)
                        {
                            int index = result.IndexOf(found);
                            result[index] = bene;
                        }
                        else
                        {
                            result.Add(bene);
                        }
                    }
                }
            }

            return new ClientList<BenefitsData>(result.OrderByDescending(bb => Convert.ToDateTime(bb.StartDate)));
        }
        
        /// <summary>
        /// Online, it starts from the valid issuance dates, removes voided periods and appends
        /// written periods that are not already present. Offline, a transfer takes every key of the
        /// items dictionary, and a normal write takes the written periods that are not void entries
        /// and whose dates parse. In both modes the list ends sorted by FirstDate.
        /// </summary>
        private void GetPeriodsForLastWrite(
            ClientList<BenefitsData> writeBenefits
            , ClientList<BenefitsData> voidBenefits
            , Dictionary<IssuanceDates, ClientList<IssuanceItem>> items
            , bool forTransfer)
        {
            this._periodsForLastWrite = new List<IssuanceDates>();

            if (base.SysParams.IsDeliveryModeOffline)
            {
                if (forTransfer)
                {
                    this._periodsForLastWrite = items.Keys.ToList();
                }
                else
                {
                    foreach (BenefitsData data in writeBenefits)
                    {
                        if (data.ItemCode.Count != 1 || data.ItemCode[0] != "1")
                        {
                            DateTime firstDate;
                            DateTime lastDate;
                            if (DateTime.TryParse(data.StartDate, out firstDate) && DateTime.TryParse(data.EndDate, out lastDate))
                            {
                                this._periodsForLastWrite.Add(new IssuanceDates(firstDate, lastDate, string.Empty));
                            }
                        }
                    }
                }
            }
            else
            {
                this._periodsForLastWrite = base.GetValidIssuanceDates();
                List<IssuanceDates> voidDates = voidBenefits == null 
                    ? new List<IssuanceDates>() : voidBenefits.ConvertAll<IssuanceDates>(bene =>
                    {
                        DateTime firstDate;
                        DateTime lastDate;
                        if (!DateTime.TryParse(bene.StartDate, out firstDate) || !DateTime.TryParse(bene.EndDate, out lastDate))
                        {
                            // A period whose dates do not parse becomes null and is dropped by the
                            // FindAll below.
                            return null;
                        }
                        return new IssuanceDates(firstDate, lastDate, string.Empty);
                    }).FindAll(id => id != null);
                List<IssuanceDates> writeDates = writeBenefits == null 
                    ? new List<IssuanceDates>() : writeBenefits.ConvertAll<IssuanceDates>(bene =>
                    {
                        DateTime firstDate;
                        DateTime lastDate;
                        if (!DateTime.TryParse(bene.StartDate, out firstDate) || !DateTime.TryParse(bene.EndDate, out lastDate))
                        {
                            return null;
                        }
                        return new IssuanceDates(firstDate, lastDate, string.Empty);
                    }).FindAll(id => id != null);

                // A period that is voided and then rewritten is removed here and added back by the
                // next line.
                this._periodsForLastWrite.RemoveAll(id => voidDates.Contains(id));
                this._periodsForLastWrite.AddRange(writeDates.FindAll(id => !this._periodsForLastWrite.Contains(id)));
            }

            this._periodsForLastWrite = this._periodsForLastWrite.OrderBy(id => id.FirstDate).ToList();
        }

        /// <summary>
        /// When nothing is cached the card is read on first access. A failed read leaves the cache
        /// null, so the next access tries again, and callers get an empty dictionary meanwhile.
        /// </summary>
        public Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsOnCard
        {
			get
			{
				Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemDict;
				if (this._itemsOnCard == null)
				{
					if (this.ReadActiveCard(out itemDict))
					{
						this._itemsOnCard = itemDict;
					}
				}

				if (this._itemsOnCard == null)
				{
					return new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();
				}

                return this._itemsOnCard;
            }
        }

        /// <summary>
        /// False until a read has run, and otherwise the stored outcome of the last read.
        /// </summary>
        public bool CardReadSuccessfully
        {
            get 
            {
                bool result = false;
                if (_cardReadSuccessfuly.HasValue)
                {
                    result = _cardReadSuccessfuly.Value;
                }
                return result;
            }
        }

        /// <summary>
        /// Offline, a card whose saved records show no issuance or adjustment food from the current
        /// period onward counts as read. It is given an empty cache and _didNotReadCard is set, so
        /// a later write reads it for real. Online, any completed ReadActiveCard counts, even a
        /// failed one. Otherwise the outcome of the last read is used.
        /// </summary>
        public bool HasCardBeenRead
        {
            get
            {
                bool result = false;
                if (base.SysParams.IsDeliveryModeOffline && base.CurrentActiveCard != null && !DoesActiveCardContainsIssuances)
                {
                    this._itemsOnCard = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();
                    this._didNotReadCard = true;
                    result = true;
                }
                else if (base.SysParams.IsDeliveryModeOnline)
                {
                    result = _cardReadSuccessfuly.HasValue;
                }
                else
                {
                    result = this.CardReadSuccessfully;
                }
                
                return result;
            }
        }

        /// <summary>
        /// True when any saved issuance, meaning one not marked new, has a food first used on or
        /// after the current period start. Failing that, any saved adjustment with such a food also
        /// counts. Only dates are compared, so a first use on the same day as
        /// CurrentPeriodIssuanceDate counts.
        /// </summary>
        private bool DoesActiveCardContainsIssuances
        {
            get
            {
                bool result = false;
                DateTime currDate = base.CurrentPeriodIssuanceDate; 
                if (base.CurrentActiveCard != null)
                {
                    result = base.CurrentActiveCard.cEBTIssuanceList.Cast<cEBTIssuance>()
                        .Where(issue => !issue.isNew && issue.cEBTIssuedFoodList
                        .Exists(food => food.FirstUseDtAsSaved.Date >= currDate.Date))
                        .FirstOrDefault() != null;

                    if (!result)
                    {
                        result = base.CurrentActiveCard.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                        .Where(adjust => !adjust.isNew)
                        .SelectMany(adjust => adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>(), 
                        (adjust, food) => new { adjust, food })
                        .Where(c => c.food.FirstUseDtAsSaved.HasValue && c.food.FirstUseDtAsSaved.Value.Date >= currDate.Date)
                        .Select(c => c.adjust)
                        .FirstOrDefault() != null;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Drops the cache and reads the card again through ItemsOnCard. If the read throws,
        /// _didNotReadCard stays true so a later write retries, and _cardReadSuccessfuly stays
        /// false. Returns the read outcome, or false on any exception.
        /// </summary>
        public bool ForceReadItemsOnCard()
        {
            bool results = true;
            this._didNotReadCard = true;
            this._cardReadSuccessfuly = false;
            this._itemsOnCard = null;
            try
            {
                // Reading the property starts ReadActiveCard, because the cache was just cleared.
                bool ok = this.ItemsOnCard != null;
                results = this._lastCallSuccessful;
                this._didNotReadCard = false;
            }
            catch
            {
                results = false;
            }

            return results;
        }

        public bool ReadItemsOnCard()
        {
            bool results = true;
            // Reads only when HasCardBeenRead is false. Otherwise it returns the stored read
            // outcome.
            if (!this.HasCardBeenRead)
            {
				bool ok = this.ItemsOnCard != null;
                results = this._lastCallSuccessful;

                //Not sure why this needs to be here but is preventing ffd from processing if card swipe has failed
                if (base.SysParams.IsDeliveryModeOffline && !results)
                {
                    throw new CardServiceReadCardException();
                }
            }
            else
            {
                results = this.CardReadSuccessfully;
            }
            return results;
        }

		/// <summary>
		/// When unset, this returns a new empty dictionary that is not stored, so adding to it
		/// keeps nothing.
		/// </summary>
		public Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToIssue
		{
			get
			{
                return this._itemsToIssue == null ? new Dictionary<IssuanceDates, ClientList<IssuanceItem>>() : this._itemsToIssue;
			}
            set { this._itemsToIssue = value; }
        }

        public Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToTransfer
        {
            get
            {
                return this._itemsToTransfer == null ? new Dictionary<IssuanceDates, ClientList<IssuanceItem>>() : this._itemsToTransfer;
            }
            set { this._itemsToTransfer = value; }
        }

        /// <summary>
        /// The first read fixes the time one minute after now. Later reads return that same value
        /// until Reset or the setter changes it.
        /// </summary>
        public DateTime CurrentIssuanceDateTime
        {
            get
            {
                if (!this._currentIssuanceDateTime.HasValue)
                {
                    this._currentIssuanceDateTime = DateTime.Now.AddMinutes(1);
                }
                return this._currentIssuanceDateTime.Value;
            }
            set { this._currentIssuanceDateTime = value; }
        }

        /// <summary>
        /// Builds an Issuance document stamped with CurrentIssuanceDateTime. It adds one
        /// IssuanceDetail for each unit entry of each last-read period, splits the item code into
        /// category and subcategory, and converts the quantity, so offline "1250" is written as
        /// "12.50". Unit entries beyond the number of item codes are skipped.
        /// </summary>
        public string XMLForCard
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", null, null);
                doc.AppendChild(dec);

                XmlElement issuanceRoot = doc.CreateElement("Issuance");
                string issueTime = this.CurrentIssuanceDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                issuanceRoot.SetAttribute("issueDt", issueTime);
                doc.AppendChild(issuanceRoot);

                if (this._lastReadBenefits != null)
                {
                    foreach (BenefitsData benefit in this._lastReadBenefits)
                    {
                        for (int i = 0; i < benefit.AvailableUnits.Count; i++)
                        {
                            if (i < benefit.ItemCode.Count)
                            {
                                XmlElement issuanceDetail = doc.CreateElement("IssuanceDetail");
                                issuanceDetail.AppendChild(this.NewXMLElement(doc, "FDTU", benefit.StartDate));
                                issuanceDetail.AppendChild(this.NewXMLElement(doc, "LDTU", benefit.EndDate));
                                issuanceDetail.AppendChild(this.NewXMLElement(doc, "Cat", IssuanceItem.GetCategoryFromCatSubcatCode(benefit.ItemCode[i]).ToString()));
                                issuanceDetail.AppendChild(this.NewXMLElement(doc, "SubCat", IssuanceItem.GetSubCategoryFromCatSubcatCode(benefit.ItemCode[i]).ToString()));
                                issuanceDetail.AppendChild(this.NewXMLElement(doc, "Quantity", this.ConvertBenefitQuantityToDecimal(benefit.AvailableUnits[i]).ToString("0.00")));
                                issuanceRoot.AppendChild(issuanceDetail);
                            }
                        }
                    }
                }

                return doc.OuterXml;
            }
        }

        /// <summary>
        /// Gives the configured delivery host only in online mode after an "S" result. Otherwise it
        /// gives null.
        /// </summary>
        public string SendFileToUse
        {
            get
            {
                string result = null;
                if (base.SysParams.IsDeliveryModeOnline)
                {
                    result = this._lastOnlineResult == "S" ? base.SysParams.EBTDeliveryHost : null;
                }
                return result;
            }
        }

        /// <summary>
        /// Follows the same rule as SendFileToUse and gives CurrentIssuanceDateTime, which fixes
        /// that time if it was not fixed yet.
        /// </summary>
        public DateTimeOffset? SendDateToUse
        {
            get
            {
                DateTimeOffset? result = null;
                if (base.SysParams.IsDeliveryModeOnline)
                {
                    result = this._lastOnlineResult == "S" ? this.CurrentIssuanceDateTime : new DateTimeOffset?();                    
                }
                return result;
            }
        }

        /// <summary>
        /// Always null, so adjustments set up with forStart get no send file.
        /// </summary>
        public string SendFileAtStart
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Always null, so adjustments set up with forStart get no send date.
        /// </summary>
        public DateTimeOffset? SendDateAtStart
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// With forStart, both fields come from the AtStart properties. Otherwise they are set only
        /// online after an "S" result. A "B2I" adjustment then gets "B2I" as its file name instead
        /// of the host. Every other case clears both fields.
        /// </summary>
        public void SetAdjustmentSendFileAndDate(cEBTAdjustmentTransaction adjust, bool forStart = false)
        {
            if (forStart)
            {
                adjust.SendDt = this.SendDateAtStart;
                adjust.SendFileNm = this.SendFileAtStart;
            }
            else if (base.SysParams.IsDeliveryModeOnline)
            {
                if (this._lastOnlineResult == "S")
                {
                    adjust.SendDt = this.SendDateToUse;
                    if (adjust.TransTypeCd == "B2I")
                    {
                        adjust.SendFileNm = "B2I";
                    }
                    else
                    {
                        adjust.SendFileNm = this.SendFileToUse;
                    }
                }
                else
                {
                    adjust.SendDt = null;
                    adjust.SendFileNm = null;
                }
            }
            else
            {
                adjust.SendDt = null;
                adjust.SendFileNm = null;
            }
        }

        #endregion

		#region Reset 
		/// <summary>
		/// Clears the per-family card state after base.Reset. _lastCallSuccessful,
		/// _lastOnlineResult and the popup answer keep their values.
		/// </summary>
		public void Reset()
		{
            base.Reset();
            this._itemsOnCard = null;
            this._itemsToIssue = null;
            this._itemsToTransfer = null;
            this._currentIssuanceDateTime = null;
            this._lastReadBenefits = null;
            this._periodsForLastWrite = null;
            this._didNotReadCard = false;
            this._cardReadSuccessfuly = null;
        }
		#endregion

        #region Private Methods and Properties

        /// <summary>
        /// Builds the site code from the family's clinic: two digits for the local agency and three
        /// for the clinic. For "UT" a five-digit clinic ID is split instead, so 12345 gives agency
        /// 23 and clinic 45 and the result "23045". Returns an empty string when no clinic is
        /// found.
        /// </summary>
        private string LocalAgencyClinic
        {
            get
            {
                string result = string.Empty;
                cClinicList localClinic = this._localAgencyService.GetClinic(this.CurrentBenefitFamily.ClinicId);
                if (localClinic != null)
                {
                    short laClinic = localClinic.FFLocalAgencyID;
                    int fFClinicID = localClinic.FFClinicID;
                    if (base.SysParams.StateAbbrev == "UT")
                    {
                        string clinicString = fFClinicID.ToString();
                        if (clinicString.Length == 5)
                        {
                            laClinic = Convert.ToInt16(clinicString.Substring(1, 2));
                            fFClinicID = Convert.ToInt32(clinicString.Substring(3, 2));
                        }
                    }
                    result = laClinic.ToString("00") + fFClinicID.ToString("000");
                }
                return result;
            }
        }

        /// <summary>
        /// Waits for the card to be in the reader, reads it again, then shows the compare popup and
        /// returns the user's answer. Returns false if the user cancels the prompt or the new read
        /// fails.
        /// </summary>
        private bool VerifyIssuance(bool forTransfer)
        {
            if (this.PrepareVerifyIssuance())
            {
                this.CallCompareItemsPopUp(forTransfer);
                return this.VerifyIssuanceAccept;
            }
            else
            {
                return false;
            }
        }

        private bool PrepareVerifyIssuance()
        {
            bool result = true;

            // Repeats until the reader reports the active card or the user presses Cancel.
            while (!this.IsCardInReader())
            {
                if (!this.PromptForCard())
                {
                    result = false;
                    break;
                }
            }

            if (result)
            {
                result = this.ForceReadItemsOnCard();
            }

            return result;
        }

        private bool PromptForCard()
        {
            bool result = true;
            if (base.SysParams.IsDeliveryModeOffline && base.MostRecentActiveCard != null)
            {
                // The message text is error message 9660 with the card number filled in.
                if (MessageBox.Show(string.Format(base.ErrorService.GetErrorMessage(9660).PublicErrorDc, base.MostRecentActiveCard.CardNr.ToString())
                     , "Insert Card", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
                {
                    result = false;
                }
            }
            return result;
        }

        private void CallCompareItemsPopUp(bool forTransfer)
        {
            if (this.CompareItemsPopUp != null)
            {
                this.CompareItemsPopUp(this, new EventArgs<bool>(forTransfer));
            }
        }

        private bool VerifyIssuanceAccept
        {
            get { return _verifyIssuanceAccept; }
            set { _verifyIssuanceAccept = value; }
        }

        /// <summary>
        /// A read exception during the card check counts as no card. Any other exception is passed
        /// on to the caller.
        /// </summary>
        private bool IsCardInReader()
        {
            bool result = false;
            try
            {
                result = this.VerifyActiveCardInReader();
            }
            catch (CardServiceReadCardException)
            {
                result = false;
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Finds the issuance with the latest issue date that has a food first used on firstDate.
        /// It returns that issuance's direct-ship foods for the same date, built by
        /// ItemFromIssuedFood with setQuantity. Returns an empty list when no issuance matches.
        /// </summary>
        private List<IssuanceItem> GetDirectShipItems(DateTime firstDate, decimal? setQuantity = null)
        {
            List<IssuanceItem> results = new List<IssuanceItem>();

            cEBTIssuance foundIssue = base.MostRecentActiveCard.cEBTIssuanceList.Cast<cEBTIssuance>()
				.SelectMany(issue => issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>(), (issue, food) => new { issue, food })
                .Where(c => c.food.FirstUseDtAsSaved.Date == firstDate.Date)
                .OrderByDescending(c => c.issue.IssueDtAsSaved)
                .Select(c => c.issue)
				.FirstOrDefault();

            if (foundIssue != null)
            {
                results = foundIssue.cEBTIssuedFoodList
                    .Cast<cEBTIssuedFood>()
                    .Where(food => food.DirectShipIn && food.FirstUseDtAsSaved.Date == firstDate.Date)
                    .Select(food => base.ItemFromIssuedFood(food, null, setQuantity))
					.ToList();
            }

            return results;
        }

		/// <summary>
		/// Turns each valid read period into a dictionary entry keyed by its start and end dates,
		/// site ID and issue date and time. Item codes with no matching container are dropped.
		/// Direct-ship items from the stored issuances replace any item matched by EqualsDates. A
		/// period left with no items gets no entry.
		/// </summary>
		private Dictionary<IssuanceDates, ClientList<IssuanceItem>> ConvertBenefitDataToIssuanceItem(ClientList<BenefitsData> benefitList)
		{
			Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemDict = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();

            foreach (BenefitsData data in benefitList)
            {
                 DateTime startDate = Convert.ToDateTime(data.StartDate);
                 DateTime endDate = Convert.ToDateTime(data.EndDate);
                 DateTime issueDate = !string.IsNullOrEmpty(data.IssueDate) ? Convert.ToDateTime(data.IssueDate) : DateTime.MinValue;
                 DateTime issueTime = !string.IsNullOrEmpty(data.IssueTime) ? DateTime.ParseExact(data.IssueTime, FORMAT_BENEFIT_TIME, null) : DateTime.MinValue;
                 // A missing issue date or time falls back to the DateTime.MinValue parts, so an
                 // empty IssueTime with a set IssueDate gives midnight of that date.
                 DateTime dataDT = new DateTime(issueDate.Year, issueDate.Month, issueDate.Day, issueTime.Hour, issueTime.Minute, issueTime.Second);
                 if (this.ValidateExistingBenefitsData(data))
                 {
					 IssuanceDates newDates = new IssuanceDates(startDate, endDate, data.IssuingSiteID, dataDT);
                     ClientList<IssuanceItem> items = new ClientList<IssuanceItem>();
                     for (int i = 0; i < data.AvailableUnits.Count; i++)
                     {
                         short cat = IssuanceItem.GetCategoryFromCatSubcatCode(data.ItemCode[i]);
                         short scat = IssuanceItem.GetSubCategoryFromCatSubcatCode(data.ItemCode[i]);
                         cProdContainerReadOnly cont = base.GetContainerFromCategory(cat, scat);
                         cProductReadOnly pc = cont == null ? null : base.AllProducts.Find(pr => pr.ID == cont.Prod_ID);
                         string fidc = cont == null ? null : cont.FIDc;
                         string contSize = cont == null ? null : base.GetContainerSizeDescription(cont.ID, false);
                         string issuanceCode = pc == null ? null : pc.DecimalBasedIssuanceCd;
                         if (cont != null)
                         {
                             IssuanceItem item = new IssuanceItem(cat, scat, newDates, cont.ID, fidc, contSize, issuanceCode);
                             item.Quantity = this.ConvertBenefitQuantityToDecimal(data.AvailableUnits[i]);
                             items.Add(item);
                         }
                     }
                     // Direct-ship items come from the family's stored issuances, not from the
                     // card, and are passed a quantity of 0.
                     List<IssuanceItem> directShipItems = this.GetDirectShipItems(startDate, 0);

                     if (directShipItems.Count > 0)
                     {
                         foreach (IssuanceItem directShipItem in directShipItems)
                         {
                             IssuanceItem it = items.Find(ii => ii.EqualsDates(directShipItem));
                             if (it != null)
                             {
                                 items.Remove(it);
                             }
                             items.Add(directShipItem);
                         }
                     }

                     if (items.Count > 0)
                     {
                         itemDict.Add(newDates, items);
                     }
                 }
             }

            return itemDict;
        }
        
        /// <summary>
        /// A read period is valid when it has the same non-zero number of codes and units, does not
        /// start in year 2000 in offline mode, and is not a single one-character code with zero
        /// units. That last case matches the offline void entry, code "1" with units "0".
        /// </summary>
        private bool ValidateExistingBenefitsData(BenefitsData data)
        {
            bool result = data.ItemCode.Count == data.AvailableUnits.Count;
            if (result)
            {
                result = data.ItemCode.Count > 0;
            }
            if (result && base.SysParams.IsDeliveryModeOffline)
            {
                result = Convert.ToDateTime(data.StartDate).Year != 2000;
            }
            if (result)
            {
                result = data.ItemCode.Count != 1 || data.AvailableUnits.Count != 1 || data.ItemCode[0].Length != 1 || Convert.ToDecimal(data.AvailableUnits[0]) != 0;
            }
            return result;
        }

        /// <summary>
        /// Builds the list to write. Offline and not for a transfer, the card's other valid periods
        /// are carried over, and the current period is kept when it has manual corrections. The
        /// remaining card periods then get void entries until the list reaches four. Offline the
        /// list ends ordered newest first.
        /// </summary>
        private ClientList<BenefitsData> GetBenefitsToWrite(Dictionary<IssuanceDates, ClientList<IssuanceItem>> whichItems, bool forTransfer = false)
        {
            Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemDict = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();
            List<IssuanceDates> validDates = base.GetValidIssuanceDates();
            if (base.SysParams.IsDeliveryModeOffline && !forTransfer)
            {
                // HasCardBeenRead may have marked the card as unread and left an empty cache, so
                // the card is read for real before merging; a failed read stops the write.
                if (this._didNotReadCard)
                {
                    if (!this.ForceReadItemsOnCard()) throw new CardServiceReadCardException();
                }

                IssuanceDates currentDate = new IssuanceDates(base.CurrentPeriodIssuanceDate, "");
                // The current period is kept even when it is no longer valid for issuance, as long
                // as manual corrections left a positive net quantity in it.
                if (this.ItemsOnCard.ContainsKey(currentDate) && !validDates.Contains(currentDate) && this.CurrentMonthHasCorrections)
                {
                    validDates.Add(currentDate);
                }

                foreach (IssuanceDates ids in this.ItemsOnCard.Keys)
                {
                    if (validDates.Contains(ids) && !whichItems.ContainsKey(ids))
                    {
                        itemDict.Add(ids, this.ItemsOnCard[ids]);
                    }
                }
            }

            foreach (IssuanceDates key in whichItems.Keys)
            {
                itemDict.Add(key, whichItems[key]);
            }

            ClientList<BenefitsData> benefitDataList = this.ConvertIssuanceItemsToBenefitData(itemDict);

            if (base.SysParams.IsDeliveryModeOffline && !forTransfer)
            {
                List<IssuanceDates> issueDates = benefitDataList.ConvertAll<IssuanceDates>(bd => 
                    new IssuanceDates(Convert.ToDateTime(bd.StartDate), Convert.ToDateTime(bd.EndDate), string.Empty));
                // Card periods not already in the list become void entries. The comparison uses a
                // new IssuanceDates instance as the equality comparer.
                foreach (IssuanceDates id in this.ItemsOnCard.Keys.Except(issueDates, new IssuanceDates()).ToList())
                {
                    // Stops at four entries in total, so three written periods leave room for one
                    // void entry.
                    if (benefitDataList.Count == 4)
                    {
                        break;
                    }

                    BenefitsData bd = this.NewBenefitData(id, true);
                    benefitDataList.Add(bd);
                }

                benefitDataList = new ClientList<BenefitsData>(benefitDataList.OrderByDescending(bb => Convert.ToDateTime(bb.StartDate)));
            }

            return benefitDataList;
        }

        /// <summary>
        /// True when manual ("MAN") adjustments on hot or active cards leave a positive net
        /// quantity for any container in the current period. For example, +2 and -2 on one
        /// container net to 0 and do not count, while +2 and -1 net to 1 and do.
        /// </summary>
        private bool CurrentMonthHasCorrections
        {
            get
            {
                DateTime currentStart = base.CurrentPeriodIssuanceDate;
                // Distinct stops an adjustment with several matching foods from being summed more
                // than once. The summing below counts only the adjustment's foods of the current
                // period.
                List<cEBTAdjustmentTransaction> corrections = base.CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                    .Where(card => card.IsAHotCard || card.IsAnActiveCard)
                    .SelectMany(card => card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>(), (card, adjust) => new { card, adjust })
                    .Where(c => c.adjust.TransTypeCd.Trim() == "MAN")
                    .SelectMany(c => c.adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>(), (c, food) => new { c, food })
                    .Where(c => c.food.FirstUseDtAsSaved.HasValue && c.food.FirstUseDtAsSaved.Value.Date == currentStart.Date)
                    .Select(c => c.c.adjust)
                    .Distinct()
                    .ToList();

                Dictionary<Guid, decimal> netQuantityByContainer = new Dictionary<Guid, decimal>();
                foreach (cEBTAdjustmentTransaction adjust in corrections)
                {
                    foreach (cEBTAdjustmentFood food in adjust.cEBTAdjustmentFoodList)
                    {
                        if (food.PCon_ID != null && food.Quantity != null && food.FirstUseDtAsSaved.HasValue && food.FirstUseDtAsSaved.Value.Date == currentStart.Date)
                        {
                            Guid prodId = food.PCon_ID.Value;
                            decimal qty = food.Quantity.Value;
                            if (netQuantityByContainer.ContainsKey(prodId))
                            {
                                netQuantityByContainer[prodId] += qty;
                            }
                            else
                            {
                                netQuantityByContainer.Add(prodId, qty);
                            }
                        }
                    }
                }
                
                return netQuantityByContainer.Values.Where(qty => qty > 0).Count() > 0;
            }
        }

        /// <summary>
        /// Converts only items with a positive new quantity that are not direct-ship. A period left
        /// with none gets no entry, and the list is ordered newest first.
        /// </summary>
        private ClientList<BenefitsData> ConvertIssuanceItemsToBenefitData(Dictionary<IssuanceDates, ClientList<IssuanceItem>> itemDict, bool forRemove = false)
        {
            ClientList<BenefitsData> benefitDataList = new ClientList<BenefitsData>();

            foreach (IssuanceDates dates in itemDict.Keys)
            {
                List<IssuanceItem> itemList = itemDict[dates].FindAll(ii => ii.NewQuantity > 0 && !ii.DirectShipInd);
                if (itemList.Count > 0)
                {
                    BenefitsData data = this.ConvertIssuanceItemToBenefitData(itemList, dates, forRemove);
                    benefitDataList.Add(data);
                }
            }
            
            return new ClientList<BenefitsData>(benefitDataList.OrderByDescending(bb => Convert.ToDateTime(bb.StartDate)));
        }

        private BenefitsData ConvertIssuanceItemToBenefitData(List<IssuanceItem> itemList, IssuanceDates dates, bool forRemove = false)
        {
            BenefitsData data = this.NewBenefitData(dates, forRemove);

            // Offline void entries keep only the marker code added by PrepareBenefitsData. Online
            // void entries still list their items.
            if (!forRemove || base.SysParams.IsDeliveryModeOnline)
            {
                foreach (IssuanceItem item in itemList)
                {
                    data.ItemCode.Add(item.CatSubCatCode);
                    string value = this.ConvertBenefitQuantityToString(item.NewQuantity);
                    data.AvailableUnits.Add(value);
                }
            }

            return data;
        }

        /// <summary>
        /// Offline quantities are written in hundredths without the point, so 12.5 becomes "12.50"
        /// and then "1250". Online keeps "12.50". ConvertBenefitQuantityToDecimal reverses this.
        /// </summary>
        private string ConvertBenefitQuantityToString(decimal quantity)
        {
            string value = quantity.ToString("0.00");
            if (base.SysParams.IsDeliveryModeOffline)
            {
                value = value.Replace(".", "");
            }
            return value;
        }

        private decimal ConvertBenefitQuantityToDecimal(string quantity)
        {
            // Offline, "1250" becomes 1250 and then 12.50 after the division. Online the string is
            // parsed as it is.
            decimal qty = Convert.ToDecimal(quantity);
            if (base.SysParams.IsDeliveryModeOffline)
            {
                qty = qty / 100;
            }
            return qty;
        }

        /// <summary>
        /// IssueDate and IssueTime come from the period's IssueDt, and the item lists start empty.
        /// PrepareBenefitsData then sets the site ID and, for offline voids, the marker item.
        /// </summary>
        private BenefitsData NewBenefitData(IssuanceDates periodDates, bool forRemove = false)
        {
            BenefitsData data = new BenefitsData();
            DateTime issueDT = periodDates.IssueDt;
            data.ClearProperties();
            data.IssueDate = issueDT.ToString(FORMAT_BENEFIT_DATE);
            data.IssueTime = issueDT.ToString(FORMAT_BENEFIT_TIME);
            data.StartDate = periodDates.FirstDate.ToString(FORMAT_BENEFIT_DATE);
            data.EndDate = periodDates.LastDate.ToString(FORMAT_BENEFIT_DATE);
            data.AvailableUnits = new System.Collections.Generic.List<string>();
            data.ItemCode = new System.Collections.Generic.List<string>();

            this.PrepareBenefitsData(data, periodDates, forRemove);

            return data;
        }

        /// <summary>
        /// Chooses the issuing site ID and writes it into both the data and periodDates, so the
        /// caller's IssuanceDates key gets the new site ID too. A normal write uses the local
        /// agency clinic offline, or the last unique issuance number online.
        /// </summary>
        private void PrepareBenefitsData(BenefitsData data, IssuanceDates periodDates, bool forRemove = false)
        {
            //Handles calculating the clinic issuance site id
            string issuanceSiteId = periodDates.IssuanceSiteID;
            string newIssuanceSiteId = "";
            string lastUniqueIssuanceNumber;
            bool foundForUniqueIssuance = this.FindLastUniqueIssuanceNumber(periodDates.FirstDate, out lastUniqueIssuanceNumber);
            if (!forRemove)
            {
                newIssuanceSiteId = base.SysParams.IsDeliveryModeOffline ? LocalAgencyClinic : lastUniqueIssuanceNumber;
            }
            else if (base.SysParams.IsDeliveryModeOffline)
            {
                newIssuanceSiteId = LocalAgencyClinic;
                data.ItemCode.Add("1");
                data.AvailableUnits.Add("0");
            }
            else if (base.SysParams.IsDeliveryHostXerox)
            {
                // For online voids when the delivery-host flag on SysParams is set: with a unique
                // issuance number N, the site ID is "990" plus N padded to nine digits, so 42
                // gives "990000000042".
                if (foundForUniqueIssuance)
                {
                    newIssuanceSiteId = "990" + lastUniqueIssuanceNumber.PadLeft(9, '0');
                }
                else
                {
                    // Without that number, a site ID starting with "99" and longer than three
                    // characters has its next two digits increased by one, so "99051234" gives
                    // "9906".
                    int siteSequence;
                    if (issuanceSiteId.StartsWith("99") && issuanceSiteId.Length > 3 && int.TryParse(issuanceSiteId.Substring(2, 2), out siteSequence))
                    {
                        siteSequence++;
                        if (siteSequence > 99)
                        {
                            // After siteSequence++ the value can only be 100 here, so this wraps it to
                            // 0, and the result is "9900".
                            siteSequence -= 100;
                        }
                        newIssuanceSiteId = "99" + siteSequence.ToString("00");
                    }
                    // Any other site ID, or one whose two digits do not parse, becomes "991" plus
                    // the ID padded to eight digits.
                    if (string.IsNullOrEmpty(newIssuanceSiteId))
                    {
                        newIssuanceSiteId = "991" + issuanceSiteId.PadLeft(8, '0');
                    }
                }
            }
            else
            {
                // Online voids without that flag keep the period's existing site ID.
                newIssuanceSiteId = issuanceSiteId;
            }
            data.IssuingSiteID = newIssuanceSiteId;
            periodDates.IssuanceSiteID = newIssuanceSiteId;
        }

        /// <summary>
        /// Returns "0" and false when no issuance is found for firstDate or it has no unique
        /// issuance with that first-use date.
        /// </summary>
        private bool FindLastUniqueIssuanceNumber(DateTime firstDate, out string lastUniqueIssuanceNumber)
        {
            bool result = false;
            lastUniqueIssuanceNumber = "0";
            cEBTIssuance issuance = base.FindLastEBTIssuance(firstDate, false, false);
            if (issuance != null)
            {
                cEBTUniqueIssuance unique = issuance.cEBTUniqueIssuanceList.Find(uu => uu.FirstUseDtAsSaved.Date == firstDate.Date);
                if (unique != null)
                {
                    lastUniqueIssuanceNumber = unique.UniqueIssuanceNr.ToString();
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Voids the card periods that carry a site ID and either share a FirstDate with an item to
        /// issue or are no longer valid. The current period is kept when it has manual corrections.
        /// Void entries are built newest first from the items that are not direct-ship.
        /// </summary>
        private ClientList<BenefitsData> CreateVoidListOnline()
        {
            ClientList<BenefitsData> result = new ClientList<BenefitsData>();
            // The join keeps the card's own key for each FirstDate match, so the void carries the
            // site ID read from the card.
            List<IssuanceDates> periodsToVoid = this.ItemsOnCard.Keys.Cast<IssuanceDates>().Where(cardDate => !String.IsNullOrEmpty(cardDate.IssuanceSiteID.Trim()))
                .Join(this.ItemsToIssue.Keys.Cast<IssuanceDates>(), cardDate => cardDate.FirstDate, itemDate => itemDate.FirstDate, (cardDate, itemDate) => cardDate).ToList();
            List<IssuanceDates> validDates = this.GetValidIssuanceDates();
            periodsToVoid.AddRange(
                this.ItemsOnCard.Keys.Cast<IssuanceDates>().Where(cardDate => !String.IsNullOrEmpty(cardDate.IssuanceSiteID.Trim())
                    && !validDates.Contains(cardDate) && !periodsToVoid.Contains(cardDate))
                );
            IssuanceDates currentDate = new IssuanceDates(base.CurrentPeriodIssuanceDate, "");
            if (this.ItemsOnCard.ContainsKey(currentDate) && !validDates.Contains(currentDate)
                && this.CurrentMonthHasCorrections && periodsToVoid.Contains(currentDate))
            {
                periodsToVoid.Remove(currentDate);
            }

            foreach (IssuanceDates id in periodsToVoid.OrderByDescending(id => id))
            {
                List<IssuanceItem> itemList = this.ItemsOnCard[id].FindAll(ii => !ii.DirectShipInd);
                if (itemList.Count > 0)
                {
                    BenefitsData data = this.ConvertIssuanceItemToBenefitData(itemList, id, true);
                    result.Add(data);
                }
            }
            
            return result;
        }

        private XmlElement NewXMLElement(XmlDocument doc, string theName, string theValue)
        {
            XmlElement newElem = doc.CreateElement(theName);
            newElem.InnerText = theValue;

            return newElem;
        }
        #endregion

        #region Methods for Service Invocations

        public void SetBenefitFamilyDataSetEntity(cBenefitFamilyDatasetEntity familyEntity)
        {
            base.BenefitFamilyEntity = familyEntity;
        }

        public void SetEBTCardNr(decimal cardNr)
        {
            base.CardNr = cardNr;
        }

        private void ReadOnlineBenefits(long euNum, string cardNum, cIncomeFamily incomeFamily)
        {
            this.OnReadBenefitsOnline(this, new EventArgs<long, cIncomeFamily, string, bool>(euNum, base.CurrentIncomeFamily, cardNum, false));
        }

        private void ReadOfflineBenefits(string cardNum)
        {
            this.OnReadBenefitsOffline(this, new EventArgs<string, bool>(cardNum, false));
        }

        private void ReadActiveOnlineBenefits()
        {
            string cardNum = base.MostRecentActiveCard.CardNr.ToString();
            this.ReadOnlineBenefits(base.CurrentIncomeFamily.EconomicUnitNr, cardNum, base.CurrentIncomeFamily);
        }

        private void ReadActiveOfflineBenefits()
        {
            string cardNum = base.MostRecentActiveCard.CardNr.ToString();
            this.ReadOfflineBenefits(cardNum);
        }

        private void WriteOfflineBenefits(string cardNum, ClientList<BenefitsData> benefits, cIncomeFamily incomeFamily, cFamilyClinic clinic)
        {
            // A new two-entry flag list, both false, is sent with each offline write.
            List<bool> idResult = new List<bool>()
            {
                false, false
            };

            OnWriteBenefitsOffline(this, new EventArgs<string, List<bool>, List<BenefitsData>, cIncomeFamily, cFamilyClinic>(cardNum, idResult, benefits, incomeFamily, clinic));
        }

        private void WriteOnlineBenefits(long euNum, string cardNum, cBenefitFamily benefitFamily, ClientList<BenefitsData> benefits, string transType, string uniquetransactionId)
        {
            OnWriteBenefitsOnline(this, new EventArgs<long, cBenefitFamily, string, List<BenefitsData>, string, string>(euNum, benefitFamily, cardNum, benefits, transType, uniquetransactionId));
        }

        private void VerifyCardOffline(string cardNum)
        {
            this.OnGetCardStatusOffline(this, new EventArgs<string>(cardNum));
        }

        private void VerifyActiveCardOffline()
        {
            string cardNum = base.MostRecentActiveCard.CardNr.ToString();
            this.VerifyCardOffline(cardNum);
        }

        private void WriteActiveOfflineBenefits(ClientList<BenefitsData> benefits)
        {
            string cardNum = base.MostRecentActiveCard.CardNr.ToString();
            cFamilyClinic clinic = base.CurrentBenefitFamily.CurrentFamilyClinic;
            this.WriteOfflineBenefits(cardNum, benefits, base.CurrentIncomeFamily, clinic);
        }

        private void WriteActiveOnlineBenefits(ClientList<BenefitsData> benefits, string transType, string uniqueTransactionId)
        {
            string cardNum = base.MostRecentActiveCard.CardNr.ToString();
            // The online write sends the economic unit number and the benefit family, while the
            // online read sends the income family.
            this.WriteOnlineBenefits(base.CurrentIncomeFamily.EconomicUnitNr, cardNum, base.CurrentBenefitFamily, benefits, transType, uniqueTransactionId);
        }
        #endregion
    }
}
