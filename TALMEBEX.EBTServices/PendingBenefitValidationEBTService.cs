/*
 * Checks a family's latest EBT benefit issuance and manual adjustments against the card or online
 * account, and repairs any mismatch, when the OnValidateBenefits event fires.
 * ValidatePendingBenefits resets this service and the card service, passes both the family entity
 * and the card number, and then calls Validate. Validate runs ValidateIssuances and then
 * ValidateAdjustments and caches the combined result. Each step builds lazily cached lists of
 * IssuanceToValidate and AdjustmentToValidate wrappers for the latest activity time and takes a
 * verdict from each wrapper. Depending on that verdict it deletes records, sets send flags, or
 * rewrites the benefits through the card service, and then saves the family. RestartValidation
 * disposes and clears those cached lists around every step, so each later read rebuilds them from
 * the current family data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;

namespace TALMEBEX.EBTServices
{
	/// <summary>
	/// Passes itself as the IValidationHelper to every IssuanceToValidate and AdjustmentToValidate
	/// it creates. The wrappers reach card contents, purchased quantities, participants and period
	/// dates only through the explicit interface members at the end of the class.
	/// </summary>
	public class PendingBenefitValidationEBTService : FoodBenefitsIssuanceBase, IPendingBenefitValidationEBTService, IValidationHelper
	{
		/// <summary>
		/// Set only by the injected SetCardService setter and read through CardService; it stays
		/// null until injection has happened.
		/// </summary>
		private ICardEBTService _cardService;
		private IDistributionPurchaseEBTService _distService;

		/// <summary>
		/// Runs on the UI thread because the offline path can show a MessageBox through
		/// PromptForCard and blocks until the user answers.
		/// </summary>
		[EventSubscription("OnValidateBenefits", Thread = ThreadOption.UserInterface)]
		public void ValidatePendingBenefits(object sender, Infrastructure.Interface.EventArgs<cBenefitFamilyDatasetEntity, decimal, string> e)
		{
			CurrentIncomeFamily = null;  // reset to get latest info from database
			// Both resets run before the new entity and card number are set. This clears any
			// cached wrapper lists and the last result left from a previous family, so Validate
			// does a full run instead of taking its repeat-call branch.
			CardService.Reset();
			Reset();

			SetBenefitFamilyDataSetEntity(e.First);
			SetEBTCardNr(e.Second);

			// The card service gets the same entity and card number, so that its reads, resends
			// and writes work on the same family and card that this service validates.
			CardService.SetBenefitFamilyDataSetEntity(e.First);
			CardService.SetEBTCardNr(e.Second);

			// Reports back to the publisher by writing the enum name into the third event
			// argument, for example "NoChange" or "InCorrectState".
			e.Third = Validate().ToString();
		}

		/// <summary>
		/// Write-only injection point; the injected card service is reset at once so it carries no
		/// state from earlier use.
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
		/// Write-only injection point, in the same way as SetCardService; the distribution service
		/// is reset as soon as it is injected.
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

		public ICardEBTService CardService { get { return _cardService; } }
		public IDistributionPurchaseEBTService DistService { get { return _distService; } }

		/// <summary>
		/// Clearing _lastValidationResult makes the next Validate call run the full checks again.
		/// RestartValidation also disposes any cached wrappers, so they are rebuilt against the
		/// reset base state.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			RestartValidation();
			_lastValidationResult = null;
		}

		/// <summary>
		/// True only while the first-run branch of Validate is executing. It is set back to false
		/// before Validate returns.
		/// </summary>
		private bool _IsValidating = false;
		public bool IsValidating { get { return _IsValidating; } }

		/// <summary>
		/// Returns the later of two times. The first is the latest IssueDt among issuances with a
		/// unique issuance or issued food whose first-use date equals the current period. The
		/// second is the latest TransactionDt among "MAN" adjustments whose saved transaction date
		/// maps to the current period. For example, an issuance at 10:00 and a MAN adjustment at
		/// 11:00 in the same period give 11:00. It gives DateTime.MinValue when neither exists.
		/// </summary>
		private DateTime LatestActivityDate
		{
			get 
			{
				DateTime maxDate = DateTime.MinValue;
				var currPeriod = CurrentPeriodIssuanceDate;

				// OrderBy followed by LastOrDefault picks the maximum date.
				DateTimeOffset? maxIssuanceDate = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
						.SelectMany(card => card.cEBTIssuanceList.Cast<cEBTIssuance>(), (card, issue) => new { card, issue })
						.Where(c => c.issue.cEBTUniqueIssuanceList.Exists(ui => ui.FirstUseDtAsSaved.Date == currPeriod)
							|| c.issue.cEBTIssuedFoodList.Exists(food => food.FirstUseDtAsSaved.Date == currPeriod))
						.OrderBy(c => c.issue.IssueDt).Select(c => c.issue.IssueDt).LastOrDefault();

				// TransTypeCd is trimmed before the comparison, so a padded code still matches
				// "MAN". Adjustments without a saved transaction date are excluded before the
				// period is mapped.
				var maxAdjustAccountDate = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
					.SelectMany(card => card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>(), 
						(card, adjust) => new { card, adjust })
					.Where(c => ((c.adjust.TransactionDtAsSaved.HasValue) && (CurrentPeriodIssuanceDateFromDate(c.adjust.TransactionDtAsSaved.Value.Date) == currPeriod))
						&& c.adjust.TransTypeCd.Trim() == "MAN")
					.OrderBy(c=>c.adjust.TransactionDt).Select(c=>c.adjust.TransactionDt).LastOrDefault();

				if(maxIssuanceDate.HasValue)
				{
					if(maxAdjustAccountDate.HasValue)
					{
						maxDate = maxAdjustAccountDate.Value > maxIssuanceDate.Value ? maxAdjustAccountDate.Value.DateTime : maxIssuanceDate.Value.DateTime;
					}
					else
					{
						maxDate = maxIssuanceDate.Value.DateTime;
					}
				}
				else if(maxAdjustAccountDate.HasValue)
				{
					maxDate = maxAdjustAccountDate.Value.DateTime;
				}

				return maxDate;
			}
		}

		/// <summary>
		/// Built on first read and cached until RestartValidation sets it back to null. It keeps
		/// only adjustments whose TransactionDt equals LatestActivityDate exactly and whose saved
		/// date falls in the current period, so it is often empty when the latest activity was an
		/// issuance.
		/// </summary>
		private List<AdjustmentToValidate> _adjustmentsToValidate;
		public List<AdjustmentToValidate> AdjustmentsToValidate 
		{
			get 
			{
				if (_adjustmentsToValidate == null)
				{
					if (SysParams.IsDeliveryModeOnline)
					{
						DateTime currPeriod = CurrentPeriodIssuanceDate;
						DateTime lastActive = LatestActivityDate;
						_adjustmentsToValidate = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
								.SelectMany(card => card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>(),
									(card, adjust) => new { card, adjust })
								.Where(c =>
									{
										// In online delivery mode an adjustment also has to be
										// unsent: either no SendDt or an empty SendFileNm.
										if (c.adjust.TransactionDt == lastActive && (!c.adjust.SendDt.HasValue || string.IsNullOrEmpty(c.adjust.SendFileNm)))
										{
											DateTimeOffset dt = (DateTimeOffset)c.adjust.TransactionDtAsSaved;
											return CurrentPeriodIssuanceDateFromDate(dt.Date) == currPeriod;
										}

										return false;
									})
								.OrderBy(c => c.adjust.TransactionDt)
								.Select(c => new AdjustmentToValidate(c.adjust, c.card, this)).ToList();
					}
					else
					{
						DateTime currPeriod = CurrentPeriodIssuanceDate;
						DateTime lastActive = LatestActivityDate;
						_adjustmentsToValidate = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
								.SelectMany(card => card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>(),
									(card, adjust) => new { card, adjust })
								.Where(c =>
									{
										// The offline branch applies no send check, so adjustments
										// already marked as sent are validated as well.
										if (c.adjust.TransactionDt == lastActive)
										{
											DateTimeOffset dt = (DateTimeOffset)c.adjust.TransactionDtAsSaved;
											return CurrentPeriodIssuanceDateFromDate(dt.Date) == currPeriod;
										}
										return false;
									})
								.OrderBy(c => c.adjust.TransactionDt)
								.Select(c => new AdjustmentToValidate(c.adjust, c.card, this)).ToList();
					}
				}

				return _adjustmentsToValidate;
			}
		}

		/// <summary>
		/// Cached in the same way as AdjustmentsToValidate. It holds every issuance, on any card,
		/// whose IssueDt equals LatestActivityDate exactly, with no period filter of its own.
		/// </summary>
		private List<IssuanceToValidate> _issuancesToValidate;
		public List<IssuanceToValidate> IssuancesToValidate 
		{
			get 
			{
				if (_issuancesToValidate == null)
				{
					if (SysParams.IsDeliveryModeOnline)
					{
						var currPeriod = CurrentPeriodIssuanceDate;
						DateTime lastActive = LatestActivityDate;

						var maxIssuancesList = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
										.SelectMany(card => card.cEBTIssuanceList.Cast<cEBTIssuance>(), (card, issue) => new { card, issue })
										.Where(c => c.issue.IssueDt == lastActive)
										.Select(c => new IssuanceToValidate(c.issue, c.card, this));

						_issuancesToValidate = maxIssuancesList.ToList();

						// Iterates over a ToList copy so that removing from _issuancesToValidate
						// does not invalidate the enumeration.
						foreach (var issue in _issuancesToValidate.ToList())
						{
							var noIssueSendStatus = !issue.Issuance.SendDt.HasValue || string.IsNullOrEmpty(issue.Issuance.SendFileNm);
							// True when any linked adjustment is still unsent.
							var adjustsUnsent = issue.AdjustmentsForIssuance.Exists(ai => !ai.SendDt.HasValue || string.IsNullOrEmpty(ai.SendFileNm));

							// An issuance is dropped only when it has been sent and every linked
							// adjustment has been sent too. Any unsent part keeps it in the list.
							if (!noIssueSendStatus && !adjustsUnsent)
							{
								_issuancesToValidate.Remove(issue);
							}
						}

					}
					else
					{
						var currPeriod = CurrentPeriodIssuanceDate;
						DateTime lastActive = LatestActivityDate;

						var maxIssuancesList = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
										.SelectMany(card => card.cEBTIssuanceList.Cast<cEBTIssuance>(), (card, issue) => new { card, issue })
										.Where(c => c.issue.IssueDt == lastActive)
										.Select(c => new IssuanceToValidate(c.issue, c.card, this));

						_issuancesToValidate = maxIssuancesList.ToList();
					}
				}

				return _issuancesToValidate;
			}
		}

		/// <summary>
		/// Reading this property builds IssuancesToValidate if needed. ValidateIssuances then
		/// reuses that cached list for CheckLastIssuance.
		/// </summary>
		private bool RequiresCardReadForIssuance
		{
			get
			{
				foreach (var issue in IssuancesToValidate)
				{
					if (issue.RequiresCardRead)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Reading this property builds AdjustmentsToValidate if needed. ValidateAdjustments then
		/// reuses that cached list for CheckAdjustments.
		/// </summary>
		private bool RequiresCardReadForAdjustment
		{
			get
			{
				foreach (var adjust in AdjustmentsToValidate)
				{
					if (adjust.RequiresCardRead)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The first call after a Reset runs the checks. Later calls do not run them again and only
		/// map the cached result: FailureNotHandled becomes InCorrectState, and Rollback becomes
		/// NothingToValidate.
		/// </summary>
		public BenefitValidationResult Validate()
		{
			if (_lastValidationResult == null)
			{
				_IsValidating = true;
				// Stays NothingToValidate when there is no current active card, so neither
				// issuances nor adjustments are checked.
				_lastValidationResult = BenefitValidationResult.NothingToValidate;

				if(CurrentActiveCard == null)
				{
					_lastValidationResult = BenefitValidationResult.NothingToValidate;
				}
				else
				{
					// Adjustments are validated even when the issuance step has already acted. Its
					// result is used only when the issuance step reports NothingToValidate.
					var issueResult = ValidateIssuances();
					var adjustResult = ValidateAdjustments();

					_lastValidationResult = issueResult;
					if (issueResult == BenefitValidationResult.NothingToValidate)
					{
						_lastValidationResult = adjustResult;
					}
				}

				// Disposes the wrappers built during the run so that none survive into the next
				// call.
				RestartValidation();
				
				_IsValidating = false;
			}
			else
			{
				// The mapped value overwrites the cache. After a failure, every later call
				// therefore keeps returning InCorrectState until Reset or RefreshValidation clears
				// the cache.
				switch (_lastValidationResult.Value)
				{
					case BenefitValidationResult.RollbackFailFurther:
					case BenefitValidationResult.FailureNotHandled:
					case BenefitValidationResult.OfflineFailureNotHandled:
					case BenefitValidationResult.InCorrectState:
						_lastValidationResult = BenefitValidationResult.InCorrectState;
						break;
					default:
						_lastValidationResult = BenefitValidationResult.NothingToValidate;
						break;
				}
			}

			return _lastValidationResult.Value;
		}

		/// <summary>
		/// Resets the validation process so the user can try again
		/// this lets us let them ignore on error and try again later
		/// </summary>
		public void RefreshValidation()
		{
			// Only NothingToValidate, Rollback and NoChange allow a reset. Failure results and
			// InCorrectState stay cached, and nothing happens when no validation has run.
			if (_lastValidationResult.HasValue)
			{
				switch (_lastValidationResult.Value)
				{
					case BenefitValidationResult.NothingToValidate:
					case BenefitValidationResult.Rollback:
					case BenefitValidationResult.NoChange:
						Reset();
						break;
				}
			}
		}

		/// <summary>
		/// Maps the combined issuance verdict to a result. StructureError removes the issuances and
		/// their adjustments, then saves, giving Rollback or RollbackFailFurther. FlagError sets
		/// the send flags and saves, giving NoChange or FailureNotHandled. BenefitError rewrites
		/// the benefits by a path that depends on the delivery mode. Valid gives NothingToValidate.
		/// </summary>
		private BenefitValidationResult ValidateIssuances()
		{
			IssuanceToValidate.IssueValidationResults valid = IssuanceToValidate.IssueValidationResults.Valid;
			BenefitValidationResult returnValue = BenefitValidationResult.NothingToValidate;
			// Clears the wrappers first, so the lists are rebuilt from the family data as it is
			// now.
			RestartValidation();
			// A failed card read sets _lastValidationResult directly and returns the same
			// OfflineFailureNotHandled, which Validate then reports.
			if (SysParams.IsDeliveryModeOnline && RequiresCardReadForIssuance)
			{
				if (!CardService.ReadItemsOnCard())
				{
					_lastValidationResult = BenefitValidationResult.OfflineFailureNotHandled;
					RestartValidation();
					return BenefitValidationResult.OfflineFailureNotHandled;
				}
			}

			// Uses the same cached wrappers that RequiresCardReadForIssuance built before the card
			// read.
			valid = CheckLastIssuance();
			switch (valid)
			{
				case IssuanceToValidate.IssueValidationResults.StructureError:
					RemoveLastIssuance();
					returnValue = SaveBenefitFamilyChanges() ? BenefitValidationResult.Rollback : BenefitValidationResult.RollbackFailFurther;
					break;
				case IssuanceToValidate.IssueValidationResults.FlagError:
					SetFlags();
					returnValue = SaveBenefitFamilyChanges() ? BenefitValidationResult.NoChange : BenefitValidationResult.FailureNotHandled;
					break;
			}

			if (valid == IssuanceToValidate.IssueValidationResults.BenefitError)
			{
				if (SysParams.IsDeliveryModeOnline && !InDisconnectedMode)
				{
					StructureErrorSaveTwice = false;  // put this back in case we made some non-database changes
					// Drops the wrappers again before the resend, so later reads rebuild them
					// against the state after the resend.
					RestartValidation();
					#region online
					// send the issuance
					long status = CardService.ResendBenefits();
					// A status code other than 1000, 1001 or 1002 leaves returnValue at
					// NothingToValidate.
					switch (status)
					{
						case 1001: // input file mode
							returnValue = BenefitValidationResult.FailureNotHandled;
							break;
						case 1000: // no change needed
							SetFlags();
							if (SaveBenefitFamilyChanges())
							{
								CardService.Reset();
								returnValue = BenefitValidationResult.NoChange;
							}
							else
							{
								returnValue = BenefitValidationResult.FailureNotHandled;
							}
							break;
						case 1002: // warn we are going to switch to input file mode
							// This path saves twice. The unique issuance records are first
							// replaced by fresh copies and saved. Then the benefits are written to
							// the card or account, and the send flags are set and saved.
							UpdateUniqueIssuance();
							StructureErrorSaveTwice = true;
							if (SaveBenefitFamilyChanges())
							{
								if (UpdateCardOrAccount())
								{
									SetFlags();
									returnValue = SaveBenefitFamilyChanges() ? BenefitValidationResult.NoChange : BenefitValidationResult.FailureNotHandled;
								}
								else
								{
									returnValue = BenefitValidationResult.FailureNotHandled;
								}
							}
							else
							{
								returnValue = BenefitValidationResult.FailureNotHandled;
							}
							break;
					}
					#endregion
				}
				else if (SysParams.IsDeliveryModeOnline && InDisconnectedMode)
				{
					#region disconnected
					returnValue = BenefitValidationResult.OfflineFailureNotHandled;
					#endregion
				}
				else
				{
					#region offline
					// Offline delivery mode first asks the user to insert the card. A "No" answer
					// ends with FailureNotHandled and nothing is written.
					if (PromptForCard())
					{
						RestartValidation();
						if (UpdateCardOrAccount())
						{
							returnValue = BenefitValidationResult.NoChange;
						}
						else
						{
							returnValue = BenefitValidationResult.FailureNotHandled;
						}
					}
					else
					{
						returnValue = BenefitValidationResult.FailureNotHandled;
					}
					#endregion
				}
			}
			// Disposes whatever wrappers the branches above rebuilt, so nothing stays cached after
			// the method returns.
			RestartValidation();
			return returnValue;
		}

		/// <summary>
		/// Follows the same verdict-to-action pattern as ValidateIssuances, but for a single
		/// adjustment chosen by CheckAdjustments. FlagError gives Rollback or RollbackFailFurther
		/// here, and the offline path writes without prompting for a card.
		/// </summary>
		private BenefitValidationResult ValidateAdjustments()
		{
			var valid = AdjustmentToValidate.AdjustValidationResults.Valid;
			AdjustmentToValidate whichOne = null;
			var returnValue = BenefitValidationResult.NothingToValidate;
			RestartValidation();
			if (SysParams.IsDeliveryModeOnline && RequiresCardReadForAdjustment)
			{
				// When the read fails, the field is set to OfflineFailureNotHandled but
				// NothingToValidate is returned. Validate then overwrites the field with the
				// issuance result, or with this return value if the issuance result was
				// NothingToValidate.
				if (!CardService.ReadItemsOnCard())
				{
					_lastValidationResult = BenefitValidationResult.OfflineFailureNotHandled;
					RestartValidation();
					return returnValue;
				}
			}

			whichOne = null;
			valid = CheckAdjustments(out whichOne);
			switch (valid)
			{
				case AdjustmentToValidate.AdjustValidationResults.StructureError:
					RemoveAdjustment(whichOne);
					returnValue = SaveBenefitFamilyChanges() ? BenefitValidationResult.Rollback : BenefitValidationResult.RollbackFailFurther;
					break;
				case AdjustmentToValidate.AdjustValidationResults.FlagError:
					SetAdjustFlags(whichOne);
					// FlagError marks the adjustment as sent but still reports Rollback or
					// RollbackFailFurther.
					returnValue = SaveBenefitFamilyChanges() ? BenefitValidationResult.Rollback : BenefitValidationResult.RollbackFailFurther;
					break;
			}

			if (valid == AdjustmentToValidate.AdjustValidationResults.BenefitError)
			{
				if (SysParams.IsDeliveryModeOnline && !InDisconnectedMode)
				{
					#region online
					// send the issuance
					long status = CardService.ResendBenefits();
					switch (status)
					{
						case 1000: // no change needed
							// whichOne is never null here, because BenefitError is only returned
							// together with the adjustment that produced it.
							SetAdjustFlags(whichOne);
							if (SaveBenefitFamilyChanges())
							{
								// The card service is reset only after a successful save.
								CardService.Reset();
								returnValue = BenefitValidationResult.NoChange;
							}
							else
							{
								returnValue = BenefitValidationResult.FailureNotHandled;
							}
							break;
						case 1001: // input file mode
							returnValue = BenefitValidationResult.FailureNotHandled;
							break;
						case 1002: // warn we are going to switch to input file mode
							// The card or account is written first. The adjustment is flagged as
							// sent and saved only when that write succeeds.
							if (UpdateCardOrAccount())
							{
								SetAdjustFlags(whichOne);
								returnValue = SaveBenefitFamilyChanges() ? BenefitValidationResult.NoChange : BenefitValidationResult.FailureNotHandled;
							}
							else
							{
								returnValue = BenefitValidationResult.FailureNotHandled;
							}
							break;
					}
					#endregion
				}
				else if (SysParams.IsDeliveryModeOnline && InDisconnectedMode)
				{
					#region disconnected
					returnValue = BenefitValidationResult.OfflineFailureNotHandled;
					#endregion
				}
				else
				{
					#region offline
					// Offline delivery mode rewrites the card and saves without setting any send
					// flags on the adjustment.
					if (UpdateCardOrAccount())
					{
						returnValue = SaveBenefitFamilyChanges() ? BenefitValidationResult.NoChange : BenefitValidationResult.FailureNotHandled;
					}
					else
					{
						returnValue = BenefitValidationResult.FailureNotHandled;
					}
					#endregion
				}
			}

			RestartValidation();
			return returnValue;
		}

		/// <summary>
		/// Null means no validation has run since the last Reset. Validate fills it, and
		/// RefreshValidation and the repeat-call branch of Validate read it.
		/// </summary>
		private BenefitValidationResult? _lastValidationResult = null;

		/// <summary>
		/// Shows the Yes/No prompt only in offline delivery mode when a most recent active card
		/// exists. In every other case it returns true without asking. The message text is the
		/// error-service message, formatted with that card's number.
		/// </summary>
		private bool PromptForCard()
		{
			var returnValue = true;
			if (SysParams.IsDeliveryModeOffline && MostRecentActiveCard != null)
			{
				if (MessageBox.Show(string.Format(ErrorService.GetErrorMessage(9650).PublicErrorDc, MostRecentActiveCard.CardNr.ToString()), "Insert Card",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
				{
					returnValue = false;
				}

			}
			return returnValue;
		}

		/// <summary>
		/// Disposes every cached wrapper and then nulls both lists, so the next read of
		/// IssuancesToValidate or AdjustmentsToValidate rebuilds them. Each wrapper has to
		/// implement IDisposable for the casts below to succeed.
		/// </summary>
		private void RestartValidation()
		{
			if(_issuancesToValidate != null)
			{
				foreach (var issue in _issuancesToValidate)
				{
					((IDisposable)issue).Dispose();
				}
			}
			if (_adjustmentsToValidate != null)
			{
				foreach (var adjust in _adjustmentsToValidate)
				{
					((IDisposable)adjust).Dispose();
				}
			}

			_issuancesToValidate = null;
			_adjustmentsToValidate = null;
		}

		/// <summary>
		/// Combines results by precedence: StructureError outranks BenefitError, which outranks
		/// FlagError, which outranks Valid. For example, results BenefitError then StructureError
		/// give StructureError.
		/// </summary>
		private IssuanceToValidate.IssueValidationResults CheckLastIssuance()
		{
			IssuanceToValidate.IssueValidationResults returnValue = IssuanceToValidate.IssueValidationResults.Valid;
			// An empty list leaves the result at Valid. Valid verdicts from individual issuances
			// never change the running result.
			foreach (var issue in IssuancesToValidate)
			{
				switch (issue.ValidateIssuance)
				{
					case IssuanceToValidate.IssueValidationResults.StructureError:
						returnValue = IssuanceToValidate.IssueValidationResults.StructureError;
						break;
					case IssuanceToValidate.IssueValidationResults.BenefitError:
						if (returnValue != IssuanceToValidate.IssueValidationResults.StructureError)
						{
							returnValue = IssuanceToValidate.IssueValidationResults.BenefitError;
						}
						break;
					case IssuanceToValidate.IssueValidationResults.FlagError:
						if (returnValue == IssuanceToValidate.IssueValidationResults.Valid)
						{
							returnValue = IssuanceToValidate.IssueValidationResults.FlagError;
						}
						break;
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Uses the same precedence as CheckLastIssuance. Unlike that method, it returns the first
		/// decisive adjustment through whichOne instead of scanning them all.
		/// </summary>
		private AdjustmentToValidate.AdjustValidationResults CheckAdjustments(out AdjustmentToValidate whichOne)
		{
			AdjustmentToValidate.AdjustValidationResults returnValue = AdjustmentToValidate.AdjustValidationResults.Valid;
			whichOne = null;
			// Both returnValue and whichOne start as Valid and null.
			foreach (var adjust in AdjustmentsToValidate)
			{
				switch (adjust.ValidateAdjustment)
				{
					case AdjustmentToValidate.AdjustValidationResults.StructureError:
						returnValue = AdjustmentToValidate.AdjustValidationResults.StructureError;
						whichOne = adjust;
						break;
					case AdjustmentToValidate.AdjustValidationResults.BenefitError:
						if (returnValue != AdjustmentToValidate.AdjustValidationResults.StructureError)
						{
							returnValue = AdjustmentToValidate.AdjustValidationResults.BenefitError;
							whichOne = adjust;
						}
						break;
					case AdjustmentToValidate.AdjustValidationResults.FlagError:
						if (returnValue == AdjustmentToValidate.AdjustValidationResults.Valid)
						{
							returnValue = AdjustmentToValidate.AdjustValidationResults.FlagError;
							whichOne = adjust;
						}
						break;
				}
				// The first adjustment with any verdict other than Valid sets whichOne and stops
				// the loop. For example, verdicts Valid, FlagError, StructureError give FlagError
				// with the second adjustment. An empty list gives Valid with a null whichOne.
				if (whichOne != null)
					break;
			}
			return returnValue;
		}

		private void UpdateAllSendFlags()
		{
			bool doUpdate = false;
			var unsentIssues = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
				.SelectMany(card => card.cEBTIssuanceList.Cast<cEBTIssuance>(),
					(card, issue) => new { card, issue })
				.Where(c => !c.issue.SendDt.HasValue || string.IsNullOrEmpty(c.issue.SendFileNm))
				.Select(c=>c.issue).ToList();

			var unsentAdjusts = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
				.SelectMany(card => card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>(),
					(card, adjust) => new { card, adjust })
				.Where(c => !c.adjust.SendDt.HasValue || string.IsNullOrEmpty(c.adjust.SendFileNm))
				.Select(c=>c.adjust).ToList();

			foreach (cEBTIssuance unsentIssue in unsentIssues)
			{
				doUpdate = true;
				if(!unsentIssue.SendDt.HasValue)
				{
					unsentIssue.SendDt = DateTime.Now;
				}
				unsentIssue.SendFileNm = SysParams.EBTDeliveryHost;
			}

			foreach (var unsentAdjust in unsentAdjusts)
			{
				doUpdate = true;
				if (!unsentAdjust.SendDt.HasValue)
				{
					unsentAdjust.SendDt = DateTime.Now;
				}
				unsentAdjust.SendFileNm = SysParams.EBTDeliveryHost;
			}

			if (doUpdate)
			{
				SaveBenefitFamilyChanges();
			}
		}

		/// <summary>
		/// Takes the card from the first wrapper and moves that wrapper's adjustments from the
		/// card's live list to its deleted list. Then, for every wrapper, it moves the participant
		/// issuance rows and the issuance itself into their deleted lists. It does nothing when the
		/// list is empty or the card is null.
		/// </summary>
		private void  RemoveLastIssuance()
		{
			if (IssuancesToValidate != null && IssuancesToValidate.Count > 0)
			{
				cEBTCard card = IssuancesToValidate[0].Card;
				if (card != null)
				{
					var adjs = IssuancesToValidate[0].AdjustmentsForIssuance;
					card.cEBTAdjustmentTransactionList.RemoveAll(eat => adjs.Contains(eat));
					card.cEBTAdjustmentTransactionDeletedList.AddRange(adjs);

					foreach (var vissue in IssuancesToValidate)
					{
						cEBTIssuance issue = vissue.Issuance;
						foreach (var particIssue in vissue.ParticipantIssuancesForIssuance)
						{
							cParticipant participant = particIssue.ParticipantReference;
							participant.cParticipantEBTIssuanceList.Remove(particIssue);
							participant.cParticipantEBTIssuanceDeletedList.Add(particIssue);
						}
						card.cEBTIssuanceList.Remove(issue);
						card.cEBTIssuanceDeletedList.Add(issue);
					}
				}
			}
		}

		/// <summary>
		/// The adjustment has to be non-null. It is called only with the wrapper that
		/// CheckAdjustments returned for a StructureError.
		/// </summary>
		private void RemoveAdjustment(AdjustmentToValidate adjust)
		{
			adjust.Card.cEBTAdjustmentTransactionList.Remove(adjust.Adjustment);
			adjust.Card.cEBTAdjustmentTransactionDeletedList.Add(adjust.Adjustment);
		}

		/// <summary>
		/// Runs before every save so that participant issuance rows still flagged isNew are not
		/// stored. FindAll returns a separate list, so removing from the live list inside this loop
		/// is allowed.
		/// </summary>
		private void RemoveUnsavedIssuances()
		{
			foreach (var part in AvailableParticipants)
			{
				foreach(var remove in part.cParticipantEBTIssuanceList.FindAll(pei => pei.isNew))
				{
					part.cParticipantEBTIssuanceList.Remove(remove);
				}
			}
		}

		private void FixPurchaseTable()
		{
			var currPeriod = CurrentPeriodIssuanceDate;
			var allEBTIssuances = FindAllEBTIssuances(currPeriod, true);
			if (allEBTIssuances.Count == 1)
			{
				DistService.RemoveAllPurchasedFood();
 			}
			else if (allEBTIssuances.Count > 1)
			{
				var prevIssue = allEBTIssuances[allEBTIssuances.Count - 2];
				var prevCard = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => card.cEBTIssuanceList.Contains(prevIssue)).FirstOrDefault();
				if (prevCard != null)
				{
					var issueToVal = new IssuanceToValidate(prevIssue, prevCard, this);
					foreach (var issue in issueToVal.PurchaseChanges)
					{
						DistService.UpdatePurchasedFood(issue, null);
					}
				}
			}

			DistService.SavePurchasedFood();
		}

		/// <summary>
		/// In online delivery mode it marks each issuance as sent. A missing SendDt takes the issue
		/// date, and an empty SendFileNm takes the delivery host; values already set are kept. In
		/// offline delivery mode it clears both fields. Adjustments are handled the same way, using
		/// TransactionDt, but only those of the first wrapper.
		/// </summary>
		private void SetFlags()
		{
			foreach (var vissue in IssuancesToValidate)
			{
				cEBTIssuance issue = vissue.Issuance;

				if (SysParams.IsDeliveryModeOnline)
				{
					if (!issue.SendDt.HasValue)
					{
						issue.SendDt = issue.IssueDt;
					}
					if (string.IsNullOrEmpty(issue.SendFileNm))
					{
						issue.SendFileNm = SysParams.EBTDeliveryHost;
					}
				}
				else
				{
					issue.SendDt = null;
					issue.SendFileNm = null;
				}
			}

			if (IssuancesToValidate.Count > 0)
			{
				foreach (var adjust in IssuancesToValidate[0].AdjustmentsForIssuance)
				{
					if (SysParams.IsDeliveryModeOnline)
					{
						if (!adjust.SendDt.HasValue)
						{
							adjust.SendDt = adjust.TransactionDt;
						}
						if (string.IsNullOrEmpty(adjust.SendFileNm))
						{
							adjust.SendFileNm = SysParams.EBTDeliveryHost;
						}
					}
					else
					{
						adjust.SendDt = null;
						adjust.SendFileNm = null;
					}
				}
			}
		}

		/// <summary>
		/// Always overwrites both fields, unlike SetFlags. SendDt comes from TransactionDt or the
		/// current time. The file name is "Xerox" or "CDP" depending on IsDeliveryHostXerox.
		/// </summary>
		private void SetAdjustFlags(AdjustmentToValidate adjust)
		{
			if (adjust.Adjustment.TransactionDt.HasValue)
			{
				adjust.Adjustment.SendDt = adjust.Adjustment.TransactionDt.Value;
			}
			else
			{
				adjust.Adjustment.SendDt = DateTime.Now;
			}
			adjust.Adjustment.SendFileNm = SysParams.IsDeliveryHostXerox ? "Xerox" : "CDP";
		}

		private bool ClearThisIssuance()
		{
			bool returnValue = true;
			if(SysParams.IsDeliveryModeOnline)
			{
				CardService.ItemsToIssue = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();
				var periodsToClear = IssuancesToValidate.SelectMany(vissue => vissue.Issuance.cEBTIssuedFoodList.Cast<cEBTIssuedFood>(),
						(vissue, food) => new IssuanceDates(food.FirstUseDtAsSaved.Date, food.LastUseDtAsSaved.Date, "", null))
					.Union(IssuancesToValidate.SelectMany(vissue => vissue.Issuance.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>(),
						(vissue, unique) => new IssuanceDates(unique.FirstUseDtAsSaved.Date, ""))
						).Distinct().ToList();
				foreach(var period in periodsToClear)
				{
					CardService.ItemsToIssue.Add(new IssuanceDates(period), new ClientList<IssuanceItem>());
				}
				returnValue = CardService.WriteToActiveCard(out _);
			}
			return returnValue;
		}

		/// <summary>
		/// Writes the whole last-benefit set from CreateLastBenefits. It succeeds only when the
		/// write returns true and the card service's LastOnlineResult then matches "S".
		/// </summary>
		private bool UpdateCardOrAccount()
		{
			bool returnValue = true;
			CardService.ItemsToIssue = CreateLastBenefits();
			returnValue = CardService.WriteToActiveCard(out _);
			if(returnValue)
			{
				returnValue = CardService.LastOnlineResult.IsEqual("S");
			}

			return returnValue;
		}

		public void SetBenefitFamilyDataSetEntity(cBenefitFamilyDatasetEntity familyEntity)
		{
			BenefitFamilyEntity = familyEntity;
		}

		public void SetEBTCardNr(decimal cardNr)
		{
			CardNr = cardNr;
		}

		/// <summary>
		/// Unsaved new participant rows are dropped first. A null result from SaveBenefitFamily
		/// counts as success.
		/// </summary>
		private bool SaveBenefitFamilyChanges()
		{
			RemoveUnsavedIssuances();
			return SaveBenefitFamily() == null;
		}

		/// <summary>
		/// Builds the period-keyed item lists for a rewrite. It starts from the last EBT issuance
		/// of the current period and takes every issuance on that card with the same IssueDt. Each
		/// unique issuance gives a key carrying its number and issue date. Issued foods are merged
		/// by container under the key for their use dates and the matching unique number. Manual
		/// adjustments made after that issuance are then added under a current-period key, and
		/// every list is finally sorted by category.
		/// </summary>
		private Dictionary<IssuanceDates, ClientList<IssuanceItem>> CreateLastBenefits()
		{
			Dictionary<IssuanceDates, ClientList<IssuanceItem>> returnValue = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();
			var lastIssuance = FindLastEBTIssuance(CurrentPeriodIssuanceDate);
			if (lastIssuance != null)
			{
				foreach (var issue in CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => card.ID == lastIssuance.EBTC_ID)
					.SelectMany(card => card.cEBTIssuanceList.Cast<cEBTIssuance>(), (card, issue) => new { card, issue })
					.Where(c => c.issue.IssueDt == lastIssuance.IssueDt)
					.Select(c=>c.issue).ToList())
				{
					foreach (var unique in issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>())
					{
						IssuanceDates dateIssue = new IssuanceDates(unique.FirstUseDtAsSaved.Date, unique.UniqueIssuanceNr.ToString());
						dateIssue.IssueDt = issue.IssueDt.DateTime;
						if (!returnValue.ContainsKey(dateIssue))
						{
							returnValue.Add(dateIssue, new ClientList<IssuanceItem>());
						}
					}
					foreach (var food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>())
					{
						// A food is linked to the unique issuance that has the same first-use
						// date. Foods without such a unique issuance are skipped by the null check
						// below.
						var uniqueNr = issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>().Where(u => u.FirstUseDtAsSaved.Date == food.FirstUseDtAsSaved.Date)
							.Select(u => u.UniqueIssuanceNr).FirstOrDefault();
						if (uniqueNr != null)
						{
							IssuanceDates period = new IssuanceDates(food.FirstUseDtAsSaved.Date, food.LastUseDtAsSaved.Date, uniqueNr.ToString());

							ClientList<IssuanceItem> value = null;
							if (returnValue.ContainsKey(period))
							{
								value = returnValue[period];
							}
							else
							{
								value = new ClientList<IssuanceItem>();
								returnValue.Add(period, value);
							}
							// Merges quantities per container within one period. For example, two
							// issued foods of container 5 with quantities 2 and 3 give a single
							// item with quantity 5. A new item is added only if ItemFromIssuedFood
							// returns one and it is not direct-ship.
							var item = value.Find(ii => ii.ContainerID == food.PCon_ID && ii.PeriodDates.Equals(period));
							if (item != null)
							{
								item.Quantity += food.Quantity;
							}
							else
							{
								item = ItemFromIssuedFood(food, period);
								if (item != null && !item.DirectShipInd)
								{
									value.Add(item);
								}
							}
						}
					}
				}
			}

			// With no last issuance the cutoff is DateTime.MinValue, so every MAN adjustment that
			// has a transaction date qualifies.
			var adjustAfterDate = DateTime.MinValue;
			if (lastIssuance != null)
			{
				adjustAfterDate = lastIssuance.IssueDt.DateTime;
			}
			{
				var currDate = CurrentPeriodIssuanceDate;
				var adjustDates = new IssuanceDates(currDate, "");
				// Keeps MAN adjustments after the cutoff that have food whose first use falls on
				// the current period date. They are ordered newest first, and each adjustment
				// appears only once after Distinct.
				var adjusts = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>()
					.SelectMany(card => card.cEBTAdjustmentTransactionList.Cast<cEBTAdjustmentTransaction>(), 
						(card, adjust) => new { card, adjust })
					.Where(c => 
						{
							if(c.adjust.TransTypeCd.Trim() == "MAN")
							{
								if (c.adjust.TransactionDt.HasValue)
								{
									return c.adjust.TransactionDt.Value.DateTime > adjustAfterDate;
								}
							}

							return false;
						})
					.SelectMany(c=>c.adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>(), (c, food) => new { c.card, c.adjust, food })
					.Where(c=> 
						{
							if (c.food.FirstUseDtAsSaved.HasValue)
							{
								return c.food.FirstUseDtAsSaved.Value.Date == currDate.Date;
							}

							return false;
						})
					.OrderByDescending(c=>c.adjust.TransactionDt)
					.Select(c=>c.adjust)
					.Distinct()
					.ToList();

				if (adjusts.Count > 0)
				{
					ClientList<IssuanceItem> value = null;
					if (!returnValue.ContainsKey(adjustDates))
					{
						value = new ClientList<IssuanceItem>();
						// The site ID is set only when this key is new. In online delivery mode it
						// takes the unique number of adjusts[0], which is the newest adjustment
						// because of the descending order.
						adjustDates.IssuanceSiteID = SysParams.IsDeliveryModeOnline ? adjusts[0].UniqueNr.ToString() : "";
						returnValue.Add(adjustDates, value);
					}
					else
					{
						value = returnValue[adjustDates];
					}
					foreach (var adjust in adjusts)
					{
						foreach (var food in adjust.cEBTAdjustmentFoodList.Cast<cEBTAdjustmentFood>())
						{
							// Adjustment foods are merged by container ID only. Foods with a null
							// quantity are skipped completely.
							var item = value.Find(ii => food.PCon_ID != null && ii.ContainerID == food.PCon_ID.Value);
							if (food.Quantity != null)
							{
								if (item != null)
								{
									item.Quantity += food.Quantity.Value;
								}
								else
								{
									item = ItemFromAdjustmentFood(food, adjustDates);
									if (item != null)
									{
										value.Add(item);
									}
								}
							}
						}
					}

				}
			}

			// Enumerates a copy of the keys, because assigning through the indexer changes the
			// dictionary while its key collection is being enumerated.
			foreach (var period in returnValue.Keys.ToList())
			{
				returnValue[period] = new ClientList<IssuanceItem>(returnValue[period].OrderBy(ii => ii.Category).ThenBy(ii => ii.SubCategory));
			}
			return returnValue;
		}

		/// <summary>
		/// Gives every issuance on the last issuance's card with the same IssueDt a fresh set of
		/// unique issuance records. Each record is a clone with a new Guid and UniqueIssuanceNr set
		/// to 0, and the old records are moved to the deleted list. It does nothing when no last
		/// issuance is found.
		/// </summary>
		private void UpdateUniqueIssuance()
		{
			var lastIssuance = FindLastEBTIssuance(CurrentPeriodIssuanceDate, true);
			if (lastIssuance != null)
			{
				var updateList = CurrentIncomeFamily.cEBTCardList.Cast<cEBTCard>().Where(card => card.ID == lastIssuance.EBTC_ID)
					.SelectMany(card => card.cEBTIssuanceList.Cast<cEBTIssuance>(), (card, issue) => new { card, issue })
					.Where(c => c.issue.IssueDt == lastIssuance.IssueDt)
					.Select(c=>c.issue).ToList();

				foreach (var issue in updateList)
				{
					var newUnique = new List<cEBTUniqueIssuance>();
					foreach (var unique in issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>())
					{
						var newRec = unique.CloneMe();
						newRec.ID = Guid.NewGuid();
						newRec.UniqueIssuanceNr = 0;
						newUnique.Add(newRec);
					}

					issue.cEBTUniqueIssuanceDeletedList.AddRange(issue.cEBTUniqueIssuanceList.Cast<cEBTUniqueIssuance>());
					issue.cEBTUniqueIssuanceList.Clear();
					issue.cEBTUniqueIssuanceList.AddRange(newUnique);
				}
			}
		}

		/// <summary>
		/// Asks the login service on every read, so the mode can change between the checks made
		/// during one validation run.
		/// </summary>
		private bool InDisconnectedMode
		{
			get
			{
				cUserApplicationSettings setting = _loginService.GetUserApplicationSetting();
				return setting.IsDisconnectedLogin || setting.ConnecetdNDT;
			}
		}

		/// <summary>
		/// The IValidationHelper members forward to the inherited item builders, the family data
		/// and the card and distribution services. This gives the wrappers the same data this
		/// service uses.
		/// </summary>
		IssuanceItem IValidationHelper.ItemFromIssuedFood(cEBTIssuedFood food, IssuanceDates periodDates, decimal? newQuantity)
		{
			return ItemFromIssuedFood(food, periodDates, newQuantity);
		}

		IssuanceItem IValidationHelper.ItemFromParticipantIssuedFood(cParticipantEBTIssueFood food, IssuanceDates periodDates, decimal? newQuantity)
		{
			return ItemFromParticipantIssuedFood(food, periodDates, newQuantity);
		}

		IssuanceItem IValidationHelper.ItemFromAdjustmentFood(cEBTAdjustmentFood food, IssuanceDates periodDates)
		{
			return ItemFromAdjustmentFood(food, periodDates);
		}

		IssuanceItem IValidationHelper.ItemFromSFIFoodItem(cSFIFoodItem food, IssuanceDates periodDates, decimal? newQuantity = null)
		{
			return ItemFromSFIFoodItem(food, periodDates);
		}

		IssuanceItem IValidationHelper.ItemFromCatSubcat(short cat, short subCat, decimal qty, IssuanceDates period)
		{
			return ItemFromCatSubcat(cat, subCat, qty, period);
		}

		ClientList<cParticipant> IValidationHelper.AvailableParticipants
		{
			get { return AvailableParticipants; }
		}

		cIncomeFamily IValidationHelper.CurrentIncomeFamily
		{
			get { return CurrentIncomeFamily; }
		}

		ClientList<cSFIFoodItem> IValidationHelper.AllRemovedFoodItems
		{
			get { return AllRemovedFoodItems; }
		}

		bool IValidationHelper.IsOnline
		{
			get { return SysParams.IsDeliveryModeOnline; }
		}

		DateTime IValidationHelper.CurrentPeriodIssuanceDate
		{
			get { return CurrentPeriodIssuanceDate; }
		}

		DateTime IValidationHelper.CurrentPeriodIssuanceDateFromDate(DateTime dateToUse)
		{
			return CurrentPeriodIssuanceDateFromDate(dateToUse);
		}

		/// <summary>
		/// Holds what the card service loaded on its last card read, which ReadItemsOnCard
		/// refreshes before the checks when a wrapper asks for one.
		/// </summary>
		Dictionary<IssuanceDates, ClientList<IssuanceItem>> IValidationHelper.ItemsOnCard
		{
			get { return CardService.ItemsOnCard; }
		}

		decimal IValidationHelper.GetPurchasedFoodQuantity(IssuanceItem compItem)
		{
			return DistService.GetPurchasedFoodQuantity(compItem);
		}

		List<long> IValidationHelper.UniqueBenefitIDsByDate(DateTime fdtu)
		{
			return CardService.UniqueBenefitIDsByDate(fdtu);
		}

		/// <summary>
		/// Lets wrappers tell whether ItemsOnCard comes from an actual read or is still unread.
		/// </summary>
		bool IValidationHelper.HasCardBeenRead
		{
			get { return CardService.HasCardBeenRead; }
		}
	}
}
