/*
 * Decides whether an EBT benefit adjustment may go ahead, using a validation helper that reports
 * whether the system is online and supplies benefit and card data. ValidateAdjustment returns
 * Valid at once when, while online, the adjustment already has a send date and a send file name.
 * Otherwise it checks in order that the adjustment lists foods, that its benefits match what the
 * helper or the read card reports, and, when online, reports a flag error. RequiresCardRead reuses
 * the same flag and structure checks. Every check except the structure test reads the shared
 * helper, which dispose sets to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    public class AdjustmentToValidate : IDisposable
    {
        IValidationHelper _helper = null;
        List<cParticipantEBTIssuance> _participantIssuancesForIssuance;


        /// <summary>
        /// The helper must not be null, because RequiresCardRead and every check except
        /// HasValidStructure dereference it.
        /// </summary>
        public AdjustmentToValidate(cEBTAdjustmentTransaction adjust, cEBTCard card, IValidationHelper helper)
        {
            Adjustment = adjust;
            Card = card;
            _helper = helper;


        }
        public cEBTAdjustmentTransaction Adjustment { get; private set; }
        public cEBTCard Card { get; private set; }

        /// <summary>
        /// True only when online, the adjustment lacks a send date or a send file name, and it
        /// lists at least one food; offline it is always false.
        /// </summary>
        public Boolean RequiresCardRead
        {
            get
            {
                Boolean rv = false;
                if (Help.IsOnline)
                {
                    if (!HasValidFlags)
                    {
                        rv = HasValidStructure;
                    }
                }
                else
                {
                    rv = false;
                }
                return rv;
 
            }
        }
        /// <summary>
        /// Offline, HasValidFlags is always false, so the structure and benefit checks always run
        /// and FlagError can never be returned; for example, offline with foods and matching card
        /// benefits, the result is Valid.
        /// </summary>
        public AdjustValidationResults ValidateAdjustment
        {
            get
            {
                AdjustValidationResults rv = AdjustValidationResults.Valid;
                if (!HasValidFlags)
                {
                    if (!HasValidStructure)
                    {
                        rv = AdjustValidationResults.StructureError;
                    }
                    else if (!HasValidBenefits)
                    {
                        rv= AdjustValidationResults.BenefitError;
                    }
                    else if(Help.IsOnline)
                    {
                        rv = AdjustValidationResults.FlagError;
                    }
                }

                return rv;
            }
        }

        #region Validation

        private IValidationHelper Help
        {
            get { return _helper; }
        }

        public enum AdjustValidationResults
        {
            Valid,
            StructureError,
            BenefitError,
            FlagError
        }

        /// <summary>
        /// Online, true only when SendDt has a value and SendFileNm is non-empty; offline it is
        /// false whatever the adjustment holds.
        /// </summary>
        private Boolean HasValidFlags
        {
            get
            {
                Boolean rv = true;
                if (Help.IsOnline)
                {
                    if (!Adjustment.SendDt.HasValue || String.IsNullOrEmpty(Adjustment.SendFileNm))
                    {
                        rv = false;
                    }

                }
                else
                {
                    rv = false;
                }
                return rv;
            }
        }
        /// <summary>
        /// Needs no helper: an empty food list fails and any non-empty list passes.
        /// </summary>
        private Boolean HasValidStructure
        {
            get
            {
                if (Adjustment.cEBTAdjustmentFoodList.Count == 0) return false;
                return true;
            }
        }
        /// <summary>
        /// Drops the seconds and fractions but keeps the offset's own wall-clock date and time, so
        /// 14:37:52.9 becomes 14:37:00 and the card's issue date is compared to the minute.
        /// </summary>
        private DateTime TruncateIssueDt(DateTimeOffset issueDt)
        {
            return new DateTime(issueDt.Year, issueDt.Month, issueDt.Day, issueDt.Hour, issueDt.Minute, 0);
        }
        private Boolean HasValidBenefits
        {
            get
            {
                Boolean rv = true;
                if (Help.IsOnline)
                {
                    // Through ValidateAdjustment this condition always holds, since that path runs
                    // only after HasValidFlags fails; TransactionDtAsSaved must have a value or
                    // reading Value throws, and only its date part picks the issuance period.
                    if (!Adjustment.SendDt.HasValue || String.IsNullOrEmpty(Adjustment.SendFileNm))
                    {
                        // clinic should have active benefits for the date.
                        System.DateTime issuanceDt = Help.CurrentPeriodIssuanceDateFromDate(Adjustment.TransactionDtAsSaved.Value.Date);
                        var activeBenefits = Help.UniqueBenefitIDsByDate(issuanceDt);
                        // the ID used in the adjustment to benfit notes.
                        rv = activeBenefits.Contains(Adjustment.UniqueNr);
                    }
                }
                else if (Help.HasCardBeenRead && Card != null && Card.IsAnActiveCard)
                {
                    // find the issue dates in the adjustment.
                    var periodInAdjustment =
                        (from food in Adjustment.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>()
                         where food.FirstUseDtAsSaved.HasValue && food.LastUseDtAsSaved.HasValue
                         select new IssuanceDates(food.FirstUseDtAsSaved.Value.Date, food.LastUseDtAsSaved.Value.Date)).FirstOrDefault();

                    // The adjustment's period comes from the first food with both use dates; later
                    // foods are not looked at, and card keys are matched through
                    // IssuanceDates.Equals.
                    var periodOnCard =
                        (from IssuanceDates id in Help.ItemsOnCard.Keys
                         where id.Equals(periodInAdjustment)
                         select id).FirstOrDefault();


                    // No food with both use dates, or no card period equal to it, fails the check.
                    if (periodInAdjustment == null || periodOnCard == null) return false;

                    // TransactionDt must have a value; the card period's IssueDt must equal it to
                    // the minute.
                    var dtIssued = TruncateIssueDt(Adjustment.TransactionDt.Value);
                    if (periodOnCard.IssueDt != dtIssued) return false;


                }


                // Offline with no card read, or with an inactive or null card, rv stays true and
                // the benefit check passes.
                return rv;
            }
        }
        #endregion Validation


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// After disposing, the helper is null, so any later check that reads Help throws
        /// NullReferenceException; repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposedValue)
            {
                if (disposing)
                {
                    _helper = null;
                  
                }
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        void IDisposable.Dispose()
        {
            // Dispose is an explicit interface member, so callers reach it through an IDisposable
            // reference or a using statement.
            Dispose(true);
        }
        #endregion
    }
}
