/*
 * Issues food benefits to a family's EBT card and relays card-service read and write notifications
 * as this service's own BeforeCardAccess and AfterCardAccess events. IssueBenefits sets the order
 * of work. In offline mode it first checks the card in the reader. It then builds issuances, saves
 * the family, writes the card, and either marks everything sent or rolls it back, then saves
 * again. Two transfer-item dictionaries are built lazily and dropped on IssuanceChanged or Reset.
 * A single issuance timestamp is fixed on first use, pushed to the card service, and offset by ten
 * seconds either way for adjustment times.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;
using EDISDataDefinitions;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.LoginController.Interface.Services;
using TALMEBEX.ClinicServicesDataModule.Interface;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.LAClinicCountiesController.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.Services;
using TALMEBEX.CodeController.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;


namespace TALMEBEX.EBTServices
    {

        //handles food benfits control business rules
        public partial class FoodIssuanceEBTService
            : FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
        {

            #region Member Variables

            /// <summary>
            /// Built on first read of ItemsToTransfer, and the same instance is handed to
            /// CardService. It is set back to null by IssuanceChanged and Reset, so the next read
            /// rebuilds it from current data.
            /// </summary>
            private Dictionary<IssuanceDates, ClientList<IssuanceItem>> _itemsToTransfer;
            /// <summary>
            /// Display counterpart of _itemsToTransfer, rebuilt lazily by DisplayItemsToTransfer
            /// and cleared in the same two places. Unlike the transfer cache, it is never passed to
            /// the card service.
            /// </summary>
            private Dictionary<IssuanceDates, ClientList<IssuanceItem>> _displayItemsToTransfer;

            private ICardEBTService _cardService;
            private IDistributionPurchaseEBTService _distService;

            /// <summary>
            /// Stays null until CurrentIssuanceDateTime is first read. After that, every record
            /// made during one issuance reuses the same timestamp until Reset clears it.
            /// </summary>
            private DateTime? _currentIssuanceDateTime = null;

            private Dictionary<Guid, cDetailProductReadOnly> _allDetailProducts;

            #endregion

            /// <summary>
            /// The container injects the card service here, and the setter resets it at once, the
            /// same call that Reset() of this class makes on it later.
            /// </summary>
            [ServiceDependency]
            public ICardEBTService SetCardService
            {
                set
                {
                    _cardService = value;
                    _cardService.Reset();
                }
            }

            /// <summary>
            /// Injected like the card service, and reset at injection for the same reason.
            /// </summary>
            [ServiceDependency]
            public IDistributionPurchaseEBTService SetDistributionService
            {
                set
                {
                    _distService = value;
                    _distService.Reset();
                }
            }

            public ICardEBTService CardService
            {
                get { return _cardService; }
            }

            public IDistributionPurchaseEBTService DistService
            {
                get { return _distService; }
            }

            #region Card Service Event Subscriptions

            /// <summary>
            /// Offline read notifications carry only a success flag, so the republished
            /// AfterCardAccess event gets an empty returned code.
            /// </summary>
            [EventSubscription("AfterReadFromCardOffline", ThreadOption.Publisher)]
            public void CardServiceAfterReadOffline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool> e)
            {
                 EventArgs<CardAccess, bool, string> eventArgs = MakeAfterEventArgs(CardAccess.caReadBenefits, e.Data, string.Empty);
                 OnAfterCardAccess(this, eventArgs);

            }

            /// <summary>
            /// Online reads also carry a returned code from the card service, which is forwarded as
            /// the third value of AfterCardAccess.
            /// </summary>
            [EventSubscription("AfterReadFromCardOnline", ThreadOption.Publisher)]
            public void CardServiceAfterReadOnline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool, string> e)
            {
                EventArgs<CardAccess, bool, string> eventArgs = MakeAfterEventArgs(CardAccess.caReadBenefits, e.First, e.Second);
                OnAfterCardAccess(this, eventArgs);
            }

            /// <summary>
            /// Offline write results are republished as caWriteBenefits with no returned code.
            /// </summary>
            [EventSubscription("AfterWriteToCardOffline", ThreadOption.Publisher)]
            public void CardServiceAfterWriteOffline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool> e)
            {
                EventArgs<CardAccess, bool, string> eventArgs = MakeAfterEventArgs(CardAccess.caWriteBenefits, e.Data, string.Empty);
                OnAfterCardAccess(this, eventArgs);
            }

            [EventSubscription("AfterWriteToCardOnline", ThreadOption.Publisher)]
            public void CardServiceAfterWriteOnline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool, string, CardEBTWriteStep> e)
            {
                // Any online write step other than cepWritingBenefits is reported as caWriteVoid.
                CardAccess access =  e.Third == CardEBTWriteStep.cepWritingBenefits ? CardAccess.caWriteBenefits : CardAccess.caWriteVoid;
                // The online write's returned code (e.Second) is passed through next to the mapped
                // access kind and the success flag.
                EventArgs<CardAccess, bool, string> eventArgs = MakeAfterEventArgs(access, e.First, e.Second);
                OnAfterCardAccess(this, eventArgs);
            }

            /// <summary>
            /// Each Before handler asks BeforeCardAccess subscribers for a verdict that starts as
            /// true, then copies the verdict back into the card service's own event args. This is
            /// how a subscriber's change reaches the card service.
            /// </summary>
            [EventSubscription("BeforeReadFromCardOffline", ThreadOption.Publisher)]
            public void CardServiceBeforeReadOffline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool> e)
            {

                EventArgs<CardAccess, bool> eventArgs = MakeBeforeEventArgs(CardAccess.caReadBenefits);
                OnBeforeCardAccess(this, eventArgs);
                e.Data = eventArgs.Second;
            }

            /// <summary>
            /// Same relay as the offline read. The online/offline difference is not passed on,
            /// since both map to caReadBenefits.
            /// </summary>
            [EventSubscription("BeforeReadFromCardOnline", ThreadOption.Publisher)]
            public void CardServiceBeforeReadOnline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool> e)
            {
                EventArgs<CardAccess, bool> eventArgs = MakeBeforeEventArgs(CardAccess.caReadBenefits);
                OnBeforeCardAccess(this, eventArgs);
                e.Data = eventArgs.Second;
            }

            /// <summary>
            /// Offline write before-notification, always reported as caWriteBenefits.
            /// </summary>
            [EventSubscription("BeforeWriteCardOffline", ThreadOption.Publisher)]
            public void CardServiceBeforeWriteOffline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool> e)
            {
                EventArgs<CardAccess, bool> eventArgs = MakeBeforeEventArgs(CardAccess.caWriteBenefits);
                OnBeforeCardAccess(this, eventArgs);
                e.Data = eventArgs.Second;
            }

            /// <summary>
            /// Maps the write step the same way as the online After handler, so a Before/After pair
            /// for one step reports the same access kind.
            /// </summary>
            [EventSubscription("BeforeWriteToCardOnline", ThreadOption.Publisher)]
            public void CardServiceBeforeWriteOnline(object sender, TALMEBEX.Infrastructure.Interface.EventArgs<bool, CardEBTWriteStep> e)
            {
                CardAccess access = e.Second == CardEBTWriteStep.cepWritingBenefits ? CardAccess.caWriteBenefits : CardAccess.caWriteVoid;
                EventArgs<CardAccess, bool> eventArgs = MakeBeforeEventArgs(access);
                OnBeforeCardAccess(this, eventArgs);
                // For the online write, the verdict goes into e.First because the second value of
                // these args holds the write step.
                e.First = eventArgs.Second;
            }

            #endregion

            #region Issuance Event Subscriptions

            /// <summary>
            /// Any change to an issuance makes both cached transfer dictionaries stale. The event
            /// payload is not read, only the caches are dropped.
            /// </summary>
            [EventSubscription("IssuanceChanged", ThreadOption.Publisher)]
            public void IssuanceChanged(object sender, EventArgs<cParticipantEBTIssuance, bool> e)
            {
                 _itemsToTransfer = null;
                 _displayItemsToTransfer = null;

            }

            #endregion

            #region Fire Events

            /// <summary>
            /// The verdict starts as true, so access proceeds unless some subscriber sets Second to
            /// false.
            /// </summary>
            private EventArgs<CardAccess, bool> MakeBeforeEventArgs(CardAccess access)
            {
                return new EventArgs<CardAccess, bool>(access, true);
            }

            /// <summary>
            /// The returned code defaults to empty, matching what the offline notifications supply.
            /// </summary>
            private EventArgs<CardAccess, bool, string> MakeAfterEventArgs(CardAccess access, bool successful, string returnedCode = "")
            {
                return new EventArgs<CardAccess, bool, string>(access, successful, returnedCode);
            }

            [EventPublication("BeforeCardAccess")]
            public event EventHandler<EventArgs<CardAccess, bool>> OnBeforeCardAccess;

            [EventPublication("AfterCardAccess")]
            public event EventHandler<EventArgs<CardAccess, bool, string>> OnAfterCardAccess;

            #endregion

            #region IFoodIssuanceEBTService Members

            public List<IssuanceDates> PendingTransferDates
            {
                get
                {
                    return base.PendingTransferDates;
                }
            }

            /// <summary>
            /// Builds text such as card number + " for " + periods from the card service's last
            /// write. With one to three periods they are joined by ", ". With more than three, one
            /// range is shown, from the first period's FirstDate to the last period's LastDate,
            /// which relies on the list's order. With no periods only the card number is returned.
            /// </summary>
            public string IssuanceDescriptionForSignature
            {
                get
                {
                    List<IssuanceDates> periods = CardService.PeriodsForLastWrite;
                    StringBuilder description = new StringBuilder();

                    description.Append(MostRecentActiveCard.DisplayCardNr);

                    if (periods.Count > 0)
                    {
                        description.Append(" for ");
                        // Example: four periods from January to April become a single
                        // January-to-April range instead of four entries.
                        if (periods.Count > 3)
                        {
                            IssuanceDates dates = new IssuanceDates(periods.First().FirstDate, periods.Last().LastDate);
                            description.Append(dates.ToString());
                        }
                        else
                        {
                            description.Append(String.Join(", ", periods.ConvertAll<string>(id => id.ToString()).ToArray()));
                        }
                    }

                    return description.ToString();
                }
            }

            public bool HasCardBeenRead
            {
                get { return CardService.HasCardBeenRead; }
            }

            public bool ReadItemsOnCard()
            {
                return  CardService.ReadItemsOnCard();
            }

            public ClientList<BenefitsData> LatestBenefits
            {
                get { return CardService.LatestBenefits; }
            }

            public cEBTIssuance LatestIssuance(DateTime firstDate, bool skipREMO = true)
            {
                return FindLastEBTIssuance(firstDate, skipREMO);
            }

            /// <summary>
            /// True when at least one participant issuance would be written to the card.
            /// </summary>
            public bool HasAnythingToWrite
            {
                get
                {
                    return GetParticipantEBTIssuancesForEBTIssuances().Count > 0;
                }
            }

            /// <summary>
            /// The base state is cleared first, then both collaborator services and this class's
            /// caches and timestamp. This lets the next issuance start with a fresh
            /// CurrentIssuanceDateTime.
            /// </summary>
            public override void Reset()
            {
                base.Reset();

                _cardService.Reset();
                _distService.Reset();

                _itemsToTransfer = null;
                _displayItemsToTransfer = null;

                _currentIssuanceDateTime = null;
            }

            public void ResetCardService()
            {
 	            CardService.Reset();
            }

            /// <summary>
            /// Returns true only when the card write succeeded. It returns false when the card
            /// could not be verified offline (nothing is created) or when the write failed without
            /// an exception. Any save exception is thrown in preference to a card exception, and
            /// Reset runs only when nothing is thrown.
            /// </summary>
            public bool IssueBenefits(string issueOverrideReason = "", string reissueOverrideReason = "", string cardMailedReason = "",
                                      string manAdjustReasonCode = null, string manAdjustReasonComment = null, bool forTransfer = false)
            {
                Exception saveEx = null;
                Exception cardEx = null;
                bool cardResult = false;
                Dictionary<Guid, string> savedAppointmentStatus = null;
                Guid famID = CurrentBenefitFamily.ID;

                bool hasCardBeenRead;
                // In offline delivery the card in the reader must match the active card. A
                // CardServiceReadCardException just yields false, so nothing is created, while any
                // other exception propagates.
                if (SysParams.IsDeliveryModeOffline)
                {
                    hasCardBeenRead = false;

                    try
                    {
                        hasCardBeenRead = CardService.VerifyActiveCardInReader();
                    }
                    catch (CardServiceReadCardException)
                    {
                        hasCardBeenRead = false;
                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    // Online delivery needs no physical card check before issuing.
                    hasCardBeenRead = true;
                }

                if (hasCardBeenRead)
                {
                    //you should only be here if you havent had a readcard error for null, unmatched or unreadable cards

                    CreateEBTIssuances(issueOverrideReason, reissueOverrideReason, cardMailedReason, manAdjustReasonCode, manAdjustReasonComment, forTransfer);
                    // SetIssuanceAtStart and the appointment snapshot come before any save, so the
                    // rollback branches below have a starting point to restore.
                    SetIssuanceAtStart();

                    HandleDeletedIssuances();

                    // The returned snapshot of appointment statuses is what
                    // RollbackAppointmentStatus uses to undo the update if the card write or the
                    // save fails.
                    savedAppointmentStatus = UpdateAppointmentStatus();

                    DistService.SavePurchasedFood();
                    UpdateIssueItemDt();

                    // The family is saved before the card is written, so a failed save means the
                    // card is never touched.
                    saveEx = SaveBenefitFamily();

                    if (saveEx == null)
                    {
                        // cardEx is captured rather than thrown so the second save below still
                        // runs. It is rethrown only after the save outcome is known.
                        cardResult = CardService.WriteToActiveCard(out cardEx, forTransfer);
                        if (cardResult)
                        {
                            // Only after a successful write are the package, issuances and
                            // transfer times marked as sent or cleared.
                            SetPackageSent(false);
                            SetIssuanceAsSent();
                            ClearTransferTimes(forTransfer);
                        }
                        else
                        {
                            // A failed write undoes the issuances, the purchased food and the
                            // appointment statuses in memory. The second save then persists that
                            // undone state.
                            RollbackAllIssuances();

                            DistService.RollbackPurchasedFood();

                            RollbackAppointmentStatus(savedAppointmentStatus);
                        }

                        // The second save persists either the sent flags or the rollback, so the
                        // database follows the card outcome.
                        saveEx = SaveBenefitFamily();

                        if (saveEx != null)
                        {
                            // The card already holds the benefits, so a failed second save
                            // triggers a reload of the family. saveEx takes the reload's result,
                            // and an error is thrown only if the reload itself returns one.
                            if (cardResult)
                            {
                                saveEx = GetBenefitFamily(famID);
                            }
                        }
                    }
                    else
                    {
                        // A failed first save is rolled back and saved again only when
                        // LastSaveServiceMessage is set. Otherwise the in-memory changes are left
                        // as they are and the save exception is thrown.
                        if (ClinicService.LastSaveServiceMessage)
                        {
                            RollbackAllIssuances();

                            DistService.RollbackPurchasedFood();

                            RollbackAppointmentStatus(savedAppointmentStatus);

                            saveEx = SaveBenefitFamily();
                        }
                    }

                    // Throwing here skips Reset, so caches and the fixed issuance timestamp
                    // survive for a retry or for inspection.
                    if (saveEx != null)
                    {
                        throw saveEx;
                    }
                    if (cardEx != null)
                    {
                        throw cardEx;
                    }

                    Reset();
                }

                return cardResult;
            }

            /// <summary>
            /// True as soon as any issuance of any available participant has isNew set.
            /// FirstOrDefault stops at the first match.
            /// </summary>
            public bool HasNewBenefits
            {
                get
                {
                    cParticipantEBTIssuance newIssue = AvailableParticipants
                                                    .Cast<cParticipant>()
                                                    .SelectMany(part => part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>(),
                                                                (part, issue) => new { part, issue })
                                                    .Where(c => c.issue.isNew)
                                                    .Select(c => c.issue)
                                                    .FirstOrDefault();
                    return newIssue != null;
                }
            }

            public bool IsOnline
            {
                get { return SysParams.IsDeliveryModeOnline; }
            }

            public bool IsOffline
            {
                get { return SysParams.IsDeliveryModeOffline; }
            }

            public Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsOnCard
            {
                get { return CardService.ItemsOnCard; }
            }

            /// <summary>
            /// The card service gets the same dictionary instance, so it and this service work from
            /// one list until the cache is cleared.
            /// </summary>
            public Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsToTransfer
            {
                get
                {
                    if (_itemsToTransfer == null)
                    {
                        _itemsToTransfer = CreateItemsToTransfer();
                        CardService.ItemsToTransfer = _itemsToTransfer;
                    }
                    return _itemsToTransfer;
                }
            }

            public Dictionary<IssuanceDates, ClientList<IssuanceItem>> DisplayItemsToTransfer
            {
                get
                {
                    if (_displayItemsToTransfer == null)
                    {
                        _displayItemsToTransfer = CreateDisplayItemsToTransfer();
                    }
                    return _displayItemsToTransfer;
                }
            }

            /// <summary>
            /// Only keys in DistService.ItemsToIssue are walked. A key missing from the card, an
            /// item not found on the card, a different NewQuantity, or a card list with extra items
            /// each count as a change. Example: the card holds A(2), B(1) under a key and the issue
            /// list holds A(2); A matches, but found.Count 1 differs from 2, so the result is true.
            /// </summary>
            public bool ItemsToIssueQuantitiesChanged(out bool participantLeft)
            {
                bool quantityChanged = false;
                participantLeft = false;

                foreach (IssuanceDates key in DistService.ItemsToIssue.Keys)
                {
                    if (ItemsOnCard.ContainsKey(key))
                    {
                        ClientList<IssuanceItem> items = DistService.ItemsToIssue[key];
                        ClientList<IssuanceItem> itemsOnCard = ItemsOnCard[key];

                        List<IssuanceItem> found = new List<IssuanceItem>();

                        foreach (IssuanceItem item in items)
                        {
                            // Items are paired by IssuanceItem.Equals, and quantities are compared
                            // separately, so equality must not include NewQuantity for this check
                            // to work.
                            IssuanceItem foundItem = itemsOnCard.Find(ci => ci.Equals(item));

                            if (foundItem != null)
                            {
                                if (foundItem.NewQuantity != item.NewQuantity)
                                {
                                    quantityChanged = true;
                                    break;
                                }
                                found.Add(foundItem);
                            }
                            else
                            {
                                quantityChanged = true;
                                break;
                            }
                        }

                        if (!quantityChanged)
                        {
                            // This catches items on the card that no longer appear in the issue
                            // list for the same period.
                            if (found.Count != itemsOnCard.Count)
                            {
                                quantityChanged = true;
                            }
                        }

                    }
                    else
                    {
                        quantityChanged = true;
                    }

                    if (quantityChanged)
                    {
                        break;
                    }
                }

                // participantLeft is always computed, even when a change was already found, so the
                // out value is reliable. A departed participant also forces the result to true.
                participantLeft = HasParticipantLeft();

                if (participantLeft)
                {
                    quantityChanged = participantLeft;
                }

                return quantityChanged;

            }

            /// <summary>
            /// The reference time is the newest non-REMO issuance on the most recent active card.
            /// When that issuance is a TRAN, the newest issuance on any hot card is used instead,
            /// falling back to the TRAN's own time. True when some removal record was created at or
            /// after that time. False with no removal records or no qualifying issuance.
            /// </summary>
            private bool HasParticipantLeft()
            {
                bool participantLeft = false;

                if (CurrentIncomeFamily.cEUIssuanceRemovedList.Count > 0)
                {
                    // Overwritten in every branch that reads it, because the lookup only happens
                    // when lastIssue exists.
                    DateTime removeDateTime = DateTime.MinValue;

                    var lastIssue =  MostRecentActiveCard
                                     .cEBTIssuanceList
                                     .Cast<cEBTIssuance>()
                                     .Where(issue => (issue.EBTIssueTypeCd != "REMO"))
                                     .OrderByDescending(issue => issue.IssueDtAsSaved)
                                     .FirstOrDefault();


                    if (lastIssue != null)
                    {
                       if (lastIssue.EBTIssueTypeCd == "TRAN")
                        {

                            cEBTIssuance oldCardIssue = CurrentIncomeFamily
                                                       .cEBTCardList
                                                       .Cast<cEBTCard>()
                                                       .Where(card => card.IsAHotCard)
                                                       .SelectMany(card => card.cEBTIssuanceList.Cast<cEBTIssuance>(),
                                                                   (card, issue) => new { card, issue })
                                                       .OrderByDescending(c => c.issue.IssueDtAsSaved)
                                                       .Select(c => c.issue)
                                                       .FirstOrDefault();
                            if (oldCardIssue != null)
                            {
                                removeDateTime = oldCardIssue.IssueDtAsSaved.DateTime;
                            }
                            else
                            {
                                removeDateTime = lastIssue.IssueDtAsSaved.DateTime;
                            }
                        }
                        else
                        {
                            removeDateTime = lastIssue.IssueDtAsSaved.DateTime;
                        }

                        cEUIssuanceRemoved remove = CurrentIncomeFamily
                                                     .cEUIssuanceRemovedList
                                                     .Cast<cEUIssuanceRemoved>()
                                                     .Where(rem => rem.CreateDtAsSaved != null && rem.CreateDtAsSaved.Value.DateTime >= removeDateTime)
                                                     .FirstOrDefault();

                        participantLeft = remove != null;
                    }

                }

                return participantLeft;

            }



            public Guid CurrentStfpID
            {
                get { return LoginService.GetStfpID(); }
            }

            /// <summary>
            /// First read fixes the timestamp at the current local time plus one minute. Every
            /// read, not just the first, pushes the value to CardService, so the card service
            /// always holds the same timestamp as this service.
            /// </summary>
            private DateTimeOffset CurrentIssuanceDateTime
            {
                get
                {
                    if (!_currentIssuanceDateTime.HasValue)
                    {
                        _currentIssuanceDateTime = DateTime.Now.AddMinutes(1);
                    }
                    CardService.CurrentIssuanceDateTime = _currentIssuanceDateTime.Value;
                    return _currentIssuanceDateTime.Value;
                }
            }

            private DateTimeOffset CurrentAdjustmentDateTimeForCRDB
            {
                get
                {
                    // Ten seconds before the issuance time. Example: an issuance at 10:01:00 gives
                    // 10:00:50, so this adjustment sorts ahead of the issuance.
                    return CurrentIssuanceDateTime.AddSeconds(-10);
                }
            }

            private DateTimeOffset CurrentAdjustmentDateTimeForB2I
            {
                get
                {
                    // Ten seconds after the issuance time. With 10:01:00 this gives 10:01:10, so
                    // this adjustment sorts after the issuance.
                    return CurrentIssuanceDateTime.AddSeconds(10);
                }
            }

            #endregion

        }
    }
