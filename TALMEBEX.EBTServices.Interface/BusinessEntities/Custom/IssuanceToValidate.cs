/*
 * Checks whether one EBT issuance still agrees with the participant issuances, removed issuances,
 * adjustments and card contents that the injected IValidationHelper exposes, and works out
 * purchase quantity corrections. ValidateIssuance returns Valid when the sent markers pass;
 * otherwise it reports the first failure among the structure check, the benefit check and, when
 * online, the flag check. Participant and removed issuance lists are built lazily and cached in
 * fields. DerivedIssuedItems rebuilds per-container quantities from those lists on every access.
 * HasValidStructure and PurchaseChanges both match the issuance's own foods against those derived
 * items by period dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom {
  public class IssuanceToValidate : IDisposable {

    #region FIELDS

    /// <summary>
    /// Source of every lookup against participants, family, card items and connectivity; cleared by
    /// Dispose, after which any member that reads Help fails with a NullReferenceException.
    /// </summary>
    private IValidationHelper _helper;
    /// <summary>
    /// Lazy cache for ParticipantIssuancesForIssuance; null until first read and never reset, so it
    /// reflects the helper's data at the moment of that first read.
    /// </summary>
    private List<cParticipantEBTIssuance> _participantIssuancesForIssuance;
    /// <summary>
    /// Lazy cache for RemovedIssuancesForIssuance, with the same first-read-wins behaviour as the
    /// participant cache.
    /// </summary>
    private List<cEUIssuanceRemoved> _removedIssuancesForIssuance;

    #endregion

    #region CONSTRUCTORS

    /// <summary>
    /// Only stores the three references; all queries run later, on first access of the properties
    /// that need them.
    /// </summary>
    public IssuanceToValidate ( cEBTIssuance issue, cEBTCard card, IValidationHelper helper ) {
      Issuance = issue;
      Card = card;
      _helper = helper;
    }

    #endregion

    #region PUBLIC CONTROLS

    /// <summary>
    /// Ordered from success to the three failure kinds that ValidateIssuance can report.
    /// </summary>
    public enum IssueValidationResults {
      Valid,
      StructureError,
      BenefitError,
      FlagError
    }

    #endregion

    #region PUBLIC PROPERTIES

    public cEBTIssuance Issuance { get; private set; }

    public cEBTCard Card { get; private set; }

    /// <summary>
    /// Participant issuances counted as part of this issuance: inserted within one second of it,
    /// with a saved first-use date that matches the first-use date of one of the issuance's issued
    /// foods or unique issuances.
    /// </summary>
    public List<cParticipantEBTIssuance> ParticipantIssuancesForIssuance {
      get {                
        if ( _participantIssuancesForIssuance == null ) {
          // The one-second window compares insert times in milliseconds: issuance at 10:00:00.200
          // and participant record at 10:00:01.100 differ by 900 ms and match, while 10:00:01.300
          // differs by 1100 ms and is left out.
          var pairs = ( from part in Help.AvailableParticipants.Cast<cParticipant>()
                        from pissue in part.cParticipantEBTIssuanceList.Cast<cParticipantEBTIssuance>()
                        select new { part, pissue } ).Where( e =>
                          Math.Abs( TimeSpan.FromTicks( e.pissue.InsertDt.Ticks ).TotalMilliseconds - TimeSpan.FromTicks( Issuance.InsertDt.Ticks ).TotalMilliseconds ) < 1000
                          &&
                          e.pissue.FirstUseDtAsSaved != null
                          &&
                          ( Issuance.cEBTIssuedFoodList.Exists( eif => eif.FirstUseDtAsSaved.Date == e.pissue.FirstUseDtAsSaved.Value.Date )
                            ||
                            Issuance.cEBTUniqueIssuanceList.Exists( eui => eui.FirstUseDtAsSaved.Date == e.pissue.FirstUseDtAsSaved.Value.Date ) ) )
                          .Select( e => new Tuple<cParticipant, cParticipantEBTIssuance>( e.part, e.pissue ) ).ToList();

          _participantIssuancesForIssuance = new List<cParticipantEBTIssuance>();
          foreach ( var pair in pairs ) {
            // Attaches the owning participant to each participant issuance so later code can reach
            // it; this changes the shared objects, not copies.
            pair.Item2.ParticipantReference = pair.Item1;
            _participantIssuancesForIssuance.Add( pair.Item2 );
          }
        }
        return _participantIssuancesForIssuance;
      }
    }

    /// <summary>
    /// Removed-issuance records from the current income family whose first-use date matches one of
    /// this issuance's periods and that were created no earlier than the second-newest distinct
    /// issue date on the family's active or hot cards.
    /// </summary>
    public List<cEUIssuanceRemoved> RemovedIssuancesForIssuance {
      get {
        if ( _removedIssuancesForIssuance == null ) {
          _removedIssuancesForIssuance = new List<cEUIssuanceRemoved>();

          // Distinct issue dates across active and hot cards, newest first, so index 1 holds the
          // previous issue cycle.
          var cardIssueDts = ( from card in Help.CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
                               where ( card.IsAnActiveCard || card.IsAHotCard )
                               from issue in card.cEBTIssuanceList.Cast<cEBTIssuance>()
                               select new { card, issue } ).OrderByDescending( e => e.issue.IssueDt ).Select( e => e.issue.IssueDt.DateTime ).Distinct().ToList();

          // With no card issue dates the cache stays the empty list set above, so no removed
          // records are considered.
          if ( cardIssueDts.Count > 0 ) {
            DateTime removedDt = DateTime.MinValue;
            if ( cardIssueDts.Count > 1 ) {
              // Example: issue dates Mar 1, Feb 1 and Jan 1 give a cutoff of Feb 1. With a single
              // date, the cutoff stays DateTime.MinValue and every matching removed record
              // qualifies.
              removedDt = cardIssueDts[1]; // make the check two iterations back
            }
            _removedIssuancesForIssuance = ( from rissue
                                                in Help.CurrentIncomeFamily.cEUIssuanceRemovedList.Cast<cEUIssuanceRemoved>()
                                             where rissue.CreateDt >= removedDt
                                             &&
                                             rissue.FirstUseDtAsSaved != null
                                             &&
                                             ( Issuance.cEBTIssuedFoodList.Exists( eif => eif.FirstUseDtAsSaved.Date == rissue.FirstUseDtAsSaved.Value.Date )
                                               ||
                                               Issuance.cEBTUniqueIssuanceList.Exists( eui => eui.FirstUseDtAsSaved.Date == rissue.FirstUseDtAsSaved.Value.Date ) )
                                             select rissue ).ToList();
          }
        }
        return _removedIssuancesForIssuance;
      }
    }

    /// <summary>
    /// True only when online, the sent markers fail, and the structure still checks out. Offline,
    /// or with valid flags, the result is false.
    /// </summary>
    public bool RequiresCardRead {
      get {
        bool result = false;
        if ( Help.IsOnline ) {
          if ( !HasValidFlags ) {
            return HasValidStructure;
          }
        }
        else {
          result = false;
        }
        return result;
      }
    }

    /// <summary>
    /// Adjustments on the card whose transaction time is exactly ten seconds after or ten seconds
    /// before the issue time. Example: IssueDt 09:30:00 selects adjustments stamped 09:30:10 or
    /// 09:29:50, and no others. The list is rebuilt on every read.
    /// </summary>
    public List<cEBTAdjustmentTransaction> AdjustmentsForIssuance {
      get {
        List<cEBTAdjustmentTransaction> adjustments = new List<cEBTAdjustmentTransaction>();
        DateTimeOffset issueDt = Issuance.IssueDt;
        DateTimeOffset crdbDt = issueDt.AddSeconds( 10 );
        DateTimeOffset b2iDt = issueDt.AddSeconds( -10 );
        return ( from adjust in Card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                 where adjust.TransactionDt != null && ( adjust.TransactionDt.Value == crdbDt || adjust.TransactionDt.Value == b2iDt )
                 select adjust ).Distinct().ToList();
      }
    }

    /// <summary>
    /// Offline, HasValidFlags is always false, so offline issuances always go through the structure
    /// and benefit checks. They come out Valid if both pass, because FlagError is reported only
    /// when online.
    /// </summary>
    public IssueValidationResults ValidateIssuance {
      get {
        var result = IssueValidationResults.Valid;
        if ( !HasValidFlags ) {
          if ( !HasValidStructure ) {
            result = IssueValidationResults.StructureError;
          }
          else if ( !HasValidBenefits ) {
            result = IssueValidationResults.BenefitError;
          }
          else if ( Help.IsOnline ) {
            result = IssueValidationResults.FlagError;
          }
        }
        return result;
      }
    }

    /// <summary>
    /// For each of the issuance's foods that has a date-matched derived item with a different
    /// quantity, reports the purchased quantity shifted by the difference. Foods with no derived
    /// match, or with equal quantities, produce no change.
    /// </summary>
    public List<IssuanceItem> PurchaseChanges {
      get {
        var changes = new List<IssuanceItem>();
        var curIssuedItems = Issuance.cEBTIssuedFoodList.ConvertAll( eif => Help.ItemFromIssuedFood( eif ) ).ToList();
        var derIssuedItems = DerivedIssuedItems;
        foreach ( var currentItem in curIssuedItems ) {
          var derivedItem = derIssuedItems.Find( ii => ii.EqualsDates( currentItem ) );
          if ( derivedItem != null ) {
            if ( currentItem.Quantity != derivedItem.Quantity ) {
              // Example: issued 4, derived 6 and purchased 1 give a difference of 2 and an
              // adjusted quantity of 3. Derived 3 would instead give 0.
              decimal dif = derivedItem.Quantity - currentItem.Quantity;
              decimal purchaseQty = Help.GetPurchasedFoodQuantity( currentItem );
              decimal adjQty = purchaseQty + dif;
              var changeItem = new IssuanceItem( currentItem, adjQty );
              changes.Add( changeItem );
            }
          }
        }
        return changes;
      }
    }

    #endregion

    #region PRIVATE TOOLS

    private IValidationHelper Help { get { return _helper; } }

    /// <summary>
    /// Online, requires a send date and send file name on the issuance and on every adjustment from
    /// AdjustmentsForIssuance. Offline, the result is always false.
    /// </summary>
    private bool HasValidFlags {
      get {
        bool result = true;
        if ( Help.IsOnline ) {
          if ( Issuance.SendDt == null || String.IsNullOrEmpty( Issuance.SendFileNm ) ) {
            result = false;
          }
        }
        else {
          result = false;
        }

        // Adjustments are checked only after the issuance itself passes; the first unsent
        // adjustment ends the loop.
        if ( result ) {
          foreach ( var adjust in AdjustmentsForIssuance ) {
            if ( Help.IsOnline ) {
              if ( adjust.SendDt == null || String.IsNullOrEmpty( adjust.SendFileNm ) ) {
                result = false;
                break;
              }
            }
            else {
              result = false;
            }
          }
        }
        return result;
      }
    }

    /// <summary>
    /// True when the distinct first-use dates of the issuance's unique issuances equal, as a set,
    /// the union of participant issuance dates and removed issuance dates.
    /// </summary>
    private bool ComparePeriodStructure() {
      bool result = true;
      var curPeriods = ( from unique in Issuance.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                         orderby unique.FirstUseDtAsSaved.Date
                         select unique.FirstUseDtAsSaved.Date ).Distinct().ToList();
      // Dates from participants
      var partPeriods = ( from pissue in ParticipantIssuancesForIssuance.Cast<cParticipantEBTIssuance>()
                          where pissue.FirstUseDtAsSaved != null
                          orderby pissue.FirstUseDtAsSaved.Value.Date
                          select pissue.FirstUseDtAsSaved.Value.Date ).Distinct().ToList();
      // Dates from removed food
      var remPeriods = ( from rissue in RemovedIssuancesForIssuance.Cast<cEUIssuanceRemoved>()
                         where rissue.FirstUseDtAsSaved != null
                         orderby rissue.FirstUseDtAsSaved.Value.Date
                         select rissue.FirstUseDtAsSaved.Value.Date ).Distinct().ToList().Except( partPeriods ).ToList();

      // combine the periods from participants and removed food
      partPeriods.AddRange( remPeriods );
      // Compare the source issuance's dates to the card's dates
      if ( partPeriods.Except( curPeriods ).Count() != 0 || curPeriods.Except( partPeriods ).Count() != 0 ) {
        // Either direction of difference fails, so a period missing on either side is caught.
        result = false;
      }
      return result;
    }

    /// <summary>
    /// Issue type codes are trimmed before comparison. An issuance that is neither REMO nor TRAN
    /// must carry issued food. TRAN passes with no further checks; all other types must match
    /// period structure and cover every derived item.
    /// </summary>
    private bool HasValidStructure {
      get {
        if ( Issuance.EBTIssueTypeCd.Trim() != "REMO" && Issuance.EBTIssueTypeCd.Trim() != "TRAN" && Issuance.cEBTIssuedFoodList.Count == 0 ) {
          return false;
        }
        else if ( Issuance.EBTIssueTypeCd.Trim() != "TRAN" ) {
          if ( !ComparePeriodStructure() ) {
            return false;
          }

          var curIssuedItems = Issuance.cEBTIssuedFoodList.ConvertAll( eif => Help.ItemFromIssuedFood( eif, null, eif.Quantity ) ).ToList();
          var derIssuedItems = DerivedIssuedItems;
          foreach ( var derivedItem in derIssuedItems ) {
            // Only existence by dates is required here; differing quantities pass and surface
            // later through PurchaseChanges. Issued items with no derived counterpart do not fail.
            var foundItem = curIssuedItems.Find( ii => ii.EqualsDates( derivedItem ) );
            if ( foundItem == null ) {
              return false;
            }
          }
        }
        return true;
      }
    }

    /// <summary>
    /// Online, only an issuance not yet sent is checked against current-period card items; a sent
    /// one passes. Offline, the check runs only after a card read on an active card; otherwise the
    /// result stays true.
    /// </summary>
    private bool HasValidBenefits {
      get {
        bool result = true;
        if ( Help.IsOnline ) {
          if ( Issuance.SendDt == null || String.IsNullOrEmpty( Issuance.SendFileNm ) ) {
            DateTime currentDate = Help.CurrentPeriodIssuanceDate;
            var curPeriodAllItems = Help.ItemsOnCard;
            // Pairs each current-or-later unique issuance date with its unique issuance number as
            // a string, so card keys can be matched by IssuanceDates equality.
            var datesFromUnique = ( from ui in Issuance.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                                    where ui.FirstUseDtAsSaved.Date >= currentDate
                                    select new IssuanceDates( ui.FirstUseDtAsSaved.Date, ui.UniqueIssuanceNr.ToString() ) ).ToList();
            // Card items for the current period onward that correspond to one of this issuance's
            // unique periods.
            var curPeriodUnorderedItems = ( from id in curPeriodAllItems.Keys
                                            where id.FirstDate >= currentDate.Date &&
                                                  datesFromUnique.Contains( id )
                                            select id ).ToList();

            // If not a removal: check the count, check for mismatch, look for benefit and food list match.
            if ( Issuance.EBTIssueTypeCd.Trim() != "REMO" ) {
              // For a non-removal, the card must hold exactly one item per unique period, with no
              // extras, before each site ID is compared.
              if ( curPeriodUnorderedItems.Count != datesFromUnique.Count ) {
                result = false;
              }
              else if ( curPeriodUnorderedItems.Except( datesFromUnique ).ToList().Count != 0 ) {
                result = false;
              }
              else {
                // Check each date - see what foods are in this date's issuance.
                foreach ( var date in curPeriodUnorderedItems ) {
                  if ( !datesFromUnique.Contains( date ) ) {
                    result = false;
                    break;
                  }
                  else {
                    var uniqueDates = datesFromUnique.Find( id => id.Equals( date ) );
                    // Only for paper cards do we expect new foods to show up on existing ID's.
                    long benefitId;
                    // A numeric site ID is taken as a paper-card benefit ID and must appear among
                    // the helper's unique benefit IDs for that date. Otherwise the card key's site
                    // ID must equal it exactly.
                    if ( long.TryParse( uniqueDates.IssuanceSiteID, out benefitId ) ) { // Paper card
                      if ( !Help.UniqueBenefitIDsByDate( uniqueDates.FirstDate.Date ).Contains( benefitId ) ) {
                        result = false;
                        break;
                      }
                    }
                    else if ( uniqueDates.IssuanceSiteID != date.IssuanceSiteID ) { // Electronic card                    
                        result = false;
                        break;
                    }
                  }
                }
              }
            }
            // If a removal, there should be no additional benefits on the card - removal happened prior to chip.
            else {
              // For a removal, any card item still matching a removed period fails the check.
              if ( curPeriodUnorderedItems.Count > 0 ) {
                result = false;
              }
            }
          }
        }
        else if ( Help.HasCardBeenRead && Card != null ) {
          if ( Card.IsAnActiveCard ) {
/* Check the current period and any ISSU category issuance for benefits. */
            var valDateTime = TruncateIssueDt( Issuance.IssueDt );
            // Periods of foods actually loaded to the card: positive quantity and not direct-ship.
            var curIssuedFoodDates = ( from food in Issuance.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                                       where food.Quantity > 0 && !food.DirectShipIn 
                                       select new IssuanceDates( food.FirstUseDtAsSaved.Date, food.LastUseDtAsSaved.Date ) ).Distinct().ToList();
            foreach ( var idate in Help.ItemsOnCard.Keys ) {
              if ( curIssuedFoodDates.Contains( idate ) ) {
                // A card item for one of these periods that was issued before this issuance means
                // the card does not reflect it.
                if ( idate.IssueDt < valDateTime ) {
                  result = false;
                  break;
                }
              }
            }
/* For types issue, re-issue and transfer, lets make sure the dates on the card are the same as the issuance.
   We enforce this because issuance types OTHER can add new dates and this logic REALLY does not apply to those.
 */
            if ( result ) {
              // These issue types must have every food period present as a key in the card items.
              if ( Issuance.EBTIssueTypeCd.Trim() == "ISSU" || Issuance.EBTIssueTypeCd.Trim() == "REIS" || Issuance.EBTIssueTypeCd.Trim() == "TRAN" ) {
                foreach ( var fdate in curIssuedFoodDates ) {
                  if ( !Help.ItemsOnCard.ContainsKey( fdate ) ) { // Unlikely you can have mismatched benefit vs. food .. but lets check it.
                    result = false;
                    break;
                  }
                }
              }
            }
/* For removals, lets make sure the dates being removed are NOT on the card.           
 */
            if ( result ) {
              // Each unique issuance date being removed must have no card item with the same first
              // date.
              if ( Issuance.EBTIssueTypeCd.Trim() == "REMO" ) {
                var uniqueDatesIn = Issuance.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>().Select( unique => unique.FirstUseDtAsSaved.Date ).ToList();
                foreach ( var fdtu in uniqueDatesIn ) {
                  var match = from id in Help.ItemsOnCard.Keys where id.FirstDate.Date == fdtu.Date select id;
                  if ( match.Any() ) {
                    result = false;
                    break;
                  }
                }
              }
            }
          } // If card is an active card
        }
        return result;
      }
    }

    /// <summary>
    /// Drops seconds, fractions and the offset, building an unspecified-kind DateTime from the
    /// offset's own clock fields.
    /// </summary>
    private static DateTime TruncateIssueDt ( DateTimeOffset issueDt ) {
      return new DateTime( issueDt.Year, issueDt.Month, issueDt.Day, issueDt.Hour, issueDt.Minute, 0 );
    }

    /// <summary>
    /// Quantities expected on the issuance: participant issuance foods plus removed food, with zero
    /// or negative totals dropped. A new list is built on each read.
    /// </summary>
    private List<IssuanceItem> DerivedIssuedItems {
      get {
        var derivedItems = ItemsFromParticipantIssuances;
        AddRemovedFood( derivedItems );
        derivedItems.RemoveAll( ii => ii.Quantity <= 0 );
        return derivedItems;
      }
    }

    /// <summary>
    /// Sums foods from non-removal participant issuances by container ID and first-use date. The
    /// first food for a key creates the item; later foods add their quantity to it.
    /// </summary>
    private List<IssuanceItem> ItemsFromParticipantIssuances { // Items found on embedded participant issuances currently only != to items on the source issuances
      get {
        var items = new List<IssuanceItem>();
        foreach ( var pissue in ParticipantIssuancesForIssuance ) {
          if ( pissue.EBTIssueTypeCd.Trim() != "REMO" ) {
            foreach ( var food in pissue.cParticipantEBTIssueFoodList.Cast<cParticipantEBTIssueFood>() ) {
              // Example: two participants each with 2 of container 7 for Jan 1 yield one item,
              // created from the first food, to which the second adds 2.
              var item = items.Find( ii => ii.ContainerID == food.PCon_ID && ii.PeriodDates.FirstDate.Date == food.FirstUseDtAsSaved.Value.Date );
              if ( item != null ) {
                item.Quantity += food.Quantity;
              }
              else {
                item = Help.ItemFromParticipantIssuedFood( food );
                items.Add( item );
              }
            }
          }
        }
        return items;
      }
    }

    private void AddAdjustments ( List<IssuanceItem> items ) {
      var datesFromPart = ( from pissue in ParticipantIssuancesForIssuance.Cast<cParticipantEBTIssuance>()
                            where pissue.FirstUseDtAsSaved != null
                            orderby pissue.FirstUseDtAsSaved.Value.Date
                            select pissue.FirstUseDtAsSaved.Value.Date ).Distinct().ToList();

      var adjustForFood = ( from adj in Card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>()
                            where adj.TransTypeCd.Trim() == "B2I" || adj.TransTypeCd.Trim() == "MAN"
                            from food in adj.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                            where adj.TransactionDt <= Issuance.IssueDt
                            && food.FirstUseDtAsSaved != null && datesFromPart.Contains( food.FirstUseDtAsSaved.Value.Date )
                            && food.Quantity != null
                            select food ).ToList();

      foreach ( var food in adjustForFood ) {
        var item = items.Find( ii => ii.ContainerID == food.PCon_ID && ii.PeriodDates.FirstDate.Date == food.FirstUseDtAsSaved.Value.Date );
        if ( item != null ) {
            item.Quantity += food.Quantity.Value;
        }
        else {
          item = Help.ItemFromAdjustmentFood( food );
          items.Add( item );
        }
      }
    }

    /// <summary>
    /// Adds back removed food quantities for every period named by the issuance's unique issuances
    /// or issued foods. Removed records are joined to the helper's removed food items by SFI_ID.
    /// </summary>
    private void AddRemovedFood ( List<IssuanceItem> items ) {
      var datesFromUnique = ( from unique in Issuance.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>()
                              orderby unique.FirstUseDtAsSaved.Date
                              select unique.FirstUseDtAsSaved.Date ).Distinct().ToList();
      var datesFromIssue = ( from food in Issuance.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
                             select food.FirstUseDtAsSaved.Date ).Distinct();
      var datesIssued = datesFromUnique.Union( datesFromIssue ).Distinct().ToList();
      foreach ( var firstDate in datesIssued ) {
        var removedFromDate = from rem in RemovedIssuancesForIssuance.Cast<cEUIssuanceRemoved>()
                              where rem.FirstUseDtAsSaved != null && rem.FirstUseDtAsSaved.Value.Date == firstDate.Date
                              from fitem in Help.AllRemovedFoodItems.Cast<cSFIFoodItem>() where rem.SFI_ID == fitem.ID
                              select fitem;
        foreach ( var food in removedFromDate ) {
          // Matched by container and period date; an unmatched removed food becomes a new item for
          // that date carrying its ItemQt.
          var item = items.Find( ii => ii.ContainerID == food.PCon_ID && ii.PeriodDates.FirstDate.Date == firstDate.Date );
          if ( item != null ) {
            item.Quantity += food.ItemQt;
          }
          else {
            item = Help.ItemFromSFIFoodItem( food, new IssuanceDates( firstDate, "" ), food.ItemQt );
            items.Add( item );
          }
        }
      }
    }

    private void RemovePurchases ( List<IssuanceItem> items ) {
      foreach ( var item in items ) {
        item.Quantity = item.Quantity - Help.GetPurchasedFoodQuantity( item );
      }      
    }

    #endregion

    #region IDisposable Support

    private bool disposedValue = false;

    /// <summary>
    /// The disposedValue guard makes repeat calls do nothing. Only the helper reference is
    /// released; the cached lists are kept.
    /// </summary>
    protected virtual void Dispose ( bool disposing ) {
      if ( !disposedValue ) {
        if ( disposing ) {
          _helper = null;
        }
        disposedValue = true;
      }
    }
    /// <summary>
    /// Explicit implementation, so disposal is reached through an IDisposable reference or a using
    /// block.
    /// </summary>
    void IDisposable.Dispose () {
      Dispose( true );
    }

    #endregion

  }
}
