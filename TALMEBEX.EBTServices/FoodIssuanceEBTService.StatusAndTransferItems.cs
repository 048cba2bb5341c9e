/*
 * Marks today's eligible appointments for the current benefit family as redeemed and can restore
 * their earlier codes. It also moves or recodes deleted issuances, stamps new card issuances and
 * adjustments with send values or their start values, and builds transfer items grouped by period.
 * The dictionary returned by UpdateAppointmentStatus is the only record of prior codes, so it must
 * be kept and passed to RollbackAppointmentStatus to undo the change. Both send-stamping methods
 * pick records by comparing saved dates with CurrentRollbackDateTime, so SetIssuanceAtStart
 * restores exactly the records SetIssuanceAsSent changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
using Microsoft.Practices.ObjectBuilder;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.EBTServices
{
	public partial class FoodIssuanceEBTService : FoodBenefitsIssuanceBase, IFoodIssuanceEBTService
	{
		/// <summary>
		/// Returns a map from appointment ID to its status code before the change, untrimmed, so
		/// RollbackAppointmentStatus can restore the exact stored value.
		/// </summary>
		private Dictionary<Guid, string> UpdateAppointmentStatus()
		{
			Dictionary<Guid, string> rollbackApptStatus = new Dictionary<Guid, string>();

			// Matches appointments of type "0" with status "0" or "1" that start on today's local
			// date. Codes are trimmed before comparing, so padded values such as "1 " still match.
			List<cAppointment> updateAppointments = (from appointmentItem in _csService.Appointments
													 where
														appointmentItem.BFam_ID == CurrentBenefitFamily.ID &&
														appointmentItem.StartTime.Date == DateTime.Now.Date &&
														(appointmentItem.AppointmentStatusCd.Trim().Equals("0") || appointmentItem.AppointmentStatusCd.Trim().Equals("1")) &&
														appointmentItem.AppointmentTypeCd.Trim().Equals("0")
													 select appointmentItem).ToList();

			foreach (cAppointment appointment in updateAppointments)
			{
				rollbackApptStatus.Add(appointment.ID, appointment.AppointmentStatusCd);
				appointment.AppointmentStatusCd = "2"; //Redeemed
				// Participants are set to the same redeemed code as their appointment.
				foreach (cAppointmentParticipant participant in appointment.cAppointmentParticipantList)
				{
					participant.AppointmentStatusCd = "2"; //Redeemed
				}
			}

			return rollbackApptStatus;
		}

		/// <summary>
		/// Does nothing for a null map. IDs that no longer match any entry in
		/// _csService.Appointments are skipped. Each participant receives the appointment's
		/// original code, not a code of its own.
		/// </summary>
		private void RollbackAppointmentStatus(Dictionary<Guid, string> rollbackApptStatus)
		{
			if (rollbackApptStatus != null)
			{
				foreach (var id in rollbackApptStatus.Keys)
				{
					var origStatus = rollbackApptStatus[id];
					cAppointment appt = _csService.Appointments.Find(c => { return c.ID == id; });
					if (appt != null)
					{
						appt.AppointmentStatusCd = origStatus;
						foreach (cAppointmentParticipant participant in appt.cAppointmentParticipantList)
						{
							participant.AppointmentStatusCd = origStatus;
						}
					}
				}
			}
		}

		/// <summary>
		/// Null entries are skipped.
		/// </summary>
		private void HandleDeletedIssuances()
		{
			foreach (cParticipantEBTIssuance issuance in DistService.DeletedIssuances)
			{
				if (issuance != null)
				{
					var participant = issuance.ParticipantReference;
					// Issuances with type REIS, RELO or REMO stay in the participant's list and
					// are recoded to REMO. All other issuances are moved from the active list to
					// the deleted list.
					if ((issuance.EBTIssueTypeCd == "REIS") || (issuance.EBTIssueTypeCd == "RELO") || (issuance.EBTIssueTypeCd == "REMO"))
					{
						issuance.EBTIssueTypeCd = "REMO";
					}
					else
					{
						participant.cParticipantEBTIssuanceList.Remove(issuance);
						participant.cParticipantEBTIssuanceDeletedList.Add(issuance);
					}
				}
			}
		}

		/// <summary>
		/// Stamps issuances and adjustments saved at or after CurrentRollbackDateTime with the card
		/// service's current send date and file name. Adjustments with no saved transaction date
		/// are left alone.
		/// </summary>
		private void SetIssuanceAsSent()
		{
			foreach (cEBTIssuance issue in MostRecentActiveCard.cEBTIssuanceList.FindAll(ii => ii.IssueDtAsSaved.DateTime >= CurrentRollbackDateTime)) //set all new issuances to send is pending
			{
				issue.SendDt = CardService.SendDateToUse;
				issue.SendFileNm = CardService.SendFileToUse;
			}
			// Adjustment send values are set by CardService, with false selecting the current
			// values rather than the start values.
			foreach (cEBTAdjustmentTransaction adjustment in MostRecentActiveCard.cEBTAdjustmentTransactionList.FindAll(ad => ad.TransactionDtAsSaved.HasValue && ad.TransactionDtAsSaved.Value.DateTime >= CurrentRollbackDateTime))
			{
				CardService.SetAdjustmentSendFileAndDate(adjustment, false);
			}
		}

		/// <summary>
		/// Mirrors SetIssuanceAsSent with the same date filters, but writes the start send date and
		/// file name back, with true passed for adjustments.
		/// </summary>
		private void SetIssuanceAtStart()
		{
			foreach (cEBTIssuance issue in MostRecentActiveCard.cEBTIssuanceList.FindAll(ii => ii.IssueDtAsSaved.DateTime >= CurrentRollbackDateTime))
			{
				issue.SendDt = CardService.SendDateAtStart;
				issue.SendFileNm = CardService.SendFileAtStart;
			}
			foreach (cEBTAdjustmentTransaction adjustment in MostRecentActiveCard.cEBTAdjustmentTransactionList.FindAll(ad => ad.TransactionDtAsSaved.HasValue && ad.TransactionDtAsSaved.Value.DateTime >= CurrentRollbackDateTime))
			{
				CardService.SetAdjustmentSendFileAndDate(adjustment, true);
			}
		}

		/// <summary>
		/// With the default arguments, each new issuance that has a participant is marked Issued
		/// and its package is made not editable. Passing makeIssued as false leaves Issued as it
		/// is.
		/// </summary>
		private void SetPackageSent(bool isEditable = false, bool makeIssued = true)
		{
			foreach (cParticipantEBTIssuance issuance in DistService.NewIssuances)
			{
				if (issuance != null && issuance.ParticipantReference != null)
				{
					if (makeIssued)
					{
						issuance.Issued = true;
					}
					var issuedPackage = GetIssuedPackage(issuance);
					if (issuedPackage != null)
					{
						issuedPackage.EditableIn = isEditable;
					}
				}
			}
		}

		private void ClearTransferTimes(bool forTransfer)
		{
			// Clears the family's transfer dates only for a transfer, and only when
			// GetAllTransferDates returns no periods. All three forms of each date are cleared:
			// the value, the saved value and the date.
			if (forTransfer && CurrentIncomeFamily != null && GetAllTransferDates(null).Count == 0)
			{
				CurrentIncomeFamily.TransferAvailDtTm = null;
				CurrentIncomeFamily.TransferAvailDtTmAsSaved = null;
				CurrentIncomeFamily.TransferAvailDtTmDate = null;
				CurrentIncomeFamily.TransferFirstUseDt = null;
				CurrentIncomeFamily.TransferFirstUseDtAsSaved = null;
				CurrentIncomeFamily.TransferFirstUseDtDate = null;
				CurrentIncomeFamily.TransferLastUseDt = null;
				CurrentIncomeFamily.TransferLastUseDtAsSaved = null;
				CurrentIncomeFamily.TransferLastUseDtDate = null;
			}
		}

		/// <summary>
		/// Returns false when there is no active card. Otherwise returns true as soon as one period
		/// that passes TransferTimeUp has food on the active card with matching first and last use
		/// dates.
		/// </summary>
		public bool DoesTransferRequireCardRead
		{
			get
			{
				bool doesRequire = false;

				if (CurrentActiveCard != null)
				{
					IssuanceDates curPeriodIssuance = new IssuanceDates(CurrentPeriodIssuanceDate, "");
					List<IssuanceDates> periodDatesList = GetAllTransferDates(null);
					// The loop runs over a copy, so removing periods from periodDatesList during
					// the loop is allowed.
					foreach (IssuanceDates periodDates in periodDatesList.ToList())
					{
						if (!TransferTimeUp(periodDates.FirstDate))
						{
							periodDatesList.Remove(periodDates);
						}
					}

					foreach (IssuanceDates periodDates in periodDatesList)
					{
						// Only whether a match exists matters here, so the ordering does not
						// change the result.
						if ((from issue in CurrentActiveCard.cEBTIssuanceList.Cast<cEBTIssuance>()
						     from food in issue.cEBTIssuedFoodList.Cast<cEBTIssuedFood>()
						     where
						     food.FirstUseDtAsSaved.Date == periodDates.FirstDate.Date
						     && food.LastUseDtAsSaved.Date == periodDates.LastDate.Date
						     orderby issue.IssueDt descending //get the current issue here
						     select issue).FirstOrDefault() != null)
						{
							doesRequire = true;
							break;
						}
					}
				}

				return doesRequire;
			}
		}

		private Dictionary<IssuanceDates, ClientList<IssuanceItem>> CreateItemsToTransfer()
		{
			return GetTransferItems();
		}

		private Dictionary<IssuanceDates, ClientList<IssuanceItem>> CreateDisplayItemsToTransfer()
		{
			return GetTransferItems(true);
		}

		/// <summary>
		/// forDisplay is passed to GetFoodToTransfer. Every period that passes TransferTimeUp
		/// becomes a key, even one with no items.
		/// </summary>
		private Dictionary<IssuanceDates, ClientList<IssuanceItem>> GetTransferItems(bool forDisplay = false)
		{
			var transferItems = new Dictionary<IssuanceDates, ClientList<IssuanceItem>>();

			IssuanceDates curPeriodIssuance = new IssuanceDates(CurrentPeriodIssuanceDate, "");
			List<IssuanceDates> periodDatesList = GetAllTransferDates(null);

			foreach (IssuanceDates periodDates in periodDatesList.ToList())
			{
				if (!TransferTimeUp(periodDates.FirstDate))
				{
					periodDatesList.Remove(periodDates);
				}
			}

			var foodForTransfer = GetFoodToTransfer(periodDatesList, forDisplay);

			//get for each period
			foreach (IssuanceDates periodDates in periodDatesList)
			{
				// Food is grouped by testing PeriodDates for equality with each period.
				var curTransferFood = foodForTransfer.FindAll(delegate (IssuanceItem food)
				{
					return food.PeriodDates.Equals(periodDates);
				});

				ClientList<IssuanceItem> transferFood = new ClientList<IssuanceItem>();
				foreach (IssuanceItem issuanceItem in curTransferFood)
				{
					transferFood.Add(issuanceItem);
				}
				if (transferFood.Count > 0)
				{
					// Items are sorted by Category and then by SubCategory. For example,
					// categories B and A come out as A then B.
					transferItems.Add(periodDates, new ClientList<IssuanceItem>(transferFood.OrderBy(item => item.Category).ThenBy(item => item.SubCategory)));
				}
				else
				{
					transferItems.Add(periodDates, new ClientList<IssuanceItem>());
				}
			}
			return transferItems;
		}
	}
}
