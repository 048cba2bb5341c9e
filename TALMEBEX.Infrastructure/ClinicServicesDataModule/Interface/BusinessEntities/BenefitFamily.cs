using System;
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities
{
    /// <summary>The loaded benefit families (one here) and the messages of the last failed save.</summary>
    public class cBenefitFamilyDatasetEntity
    {
        public ClientList<cBenefitFamily> cBenefitFamilyList { get; set; } = new ClientList<cBenefitFamily>();
        public List<string> cServiceMessages { get; set; } = new List<string>();
    }

    /// <summary>A benefit family: its members and their participants, income families, clinics and appointments.</summary>
    public class cBenefitFamily
    {
        public Guid ID { get; set; }
        public int FamilyFloatingDayToUse { get; set; }
        public ClientList<cFamilyMember> cFamilyMemberList { get; set; } = new ClientList<cFamilyMember>();
        public ClientList<cIncomeFamily> cIncomeFamilyList { get; set; } = new ClientList<cIncomeFamily>();
        public ClientList<cFamilyClinic> cFamilyClinicList { get; set; } = new ClientList<cFamilyClinic>();
        public ClientList<cAppointment> cAppointmentList { get; set; } = new ClientList<cAppointment>();
        public ClientList<cSFIFoodItem> cSFIFoodItemList { get; set; } = new ClientList<cSFIFoodItem>();

        /// <summary>The clinic the family is assigned to now: the last of its clinic assignments.</summary>
        public cFamilyClinic CurrentFamilyClinic
        {
            get { return cFamilyClinicList.LastOrDefault(); }
        }

        public Guid ClinicId
        {
            get { return CurrentFamilyClinic != null ? CurrentFamilyClinic.Cln_ID : Guid.Empty; }
        }

        /// <summary>A new list, each call, of every participant of every family member.</summary>
        public ClientList<cParticipant> AllParticipants
        {
            get { return new ClientList<cParticipant>(cFamilyMemberList.SelectMany(member => member.cParticipantList)); }
        }

        /// <summary>The participants with an active status, deceased and over-aged ones included.</summary>
        public ClientList<cParticipant> CurrentParticipantsIncludingDeceasedAndOveraged
        {
            get { return new ClientList<cParticipant>(AllParticipants.Where(part => part.IsActiveStatus)); }
        }

        /// <summary>The participants with an active status who are neither deceased nor over-aged.</summary>
        public ClientList<cParticipant> CurrentParticipants
        {
            get { return new ClientList<cParticipant>(CurrentParticipantsIncludingDeceasedAndOveraged.Where(part => !part.IsDeceased && !part.IsOveraged)); }
        }

        public cIncomeFamily GetIncomeFamily(Guid incomeFamilyId)
        {
            return cIncomeFamilyList.Find(incomeFamily => incomeFamily.ID == incomeFamilyId);
        }
    }

    /// <summary>A person of the family; each of his or her participations is a cParticipant.</summary>
    public class cFamilyMember
    {
        public Guid ID { get; set; }
        public ClientList<cParticipant> cParticipantList { get; set; } = new ClientList<cParticipant>();

        /// <summary>True when the member is shown under over-aged or deceased.</summary>
        public bool IsHiddenCategory
        {
            get { return cParticipantList.Exists(part => part.IsOveraged || part.IsDeceased); }
        }
    }

    public class cFamilyClinic
    {
        public Guid Cln_ID { get; set; }
    }

    public class cAppointment
    {
        public Guid ID { get; set; }
        public Guid BFam_ID { get; set; }
        public DateTime StartTime { get; set; }
        public string AppointmentStatusCd { get; set; }
        public string AppointmentTypeCd { get; set; }
        public ClientList<cAppointmentParticipant> cAppointmentParticipantList { get; set; } = new ClientList<cAppointmentParticipant>();
    }

    public class cAppointmentParticipant
    {
        public string AppointmentStatusCd { get; set; }
    }

    /// <summary>
    /// Sets the date part of a date family member (XDate) into its full value (X), keeping the
    /// time of day and offset of X.
    /// </summary>
    internal static class DatePart
    {
        internal static DateTime Set(DateTime value, DateTime date)
        {
            return date.Date + value.TimeOfDay;
        }

        internal static DateTime? Set(DateTime? value, DateTime? date)
        {
            return date?.Date + (value?.TimeOfDay ?? TimeSpan.Zero);
        }

        internal static DateTimeOffset Set(DateTimeOffset value, DateTime date)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified) + value.TimeOfDay, value.Offset);
        }

        internal static DateTimeOffset? Set(DateTimeOffset? value, DateTime? date)
        {
            if (!date.HasValue)
            {
                return null;
            }
            return value.HasValue ? Set(value.Value, date.Value) : new DateTimeOffset(date.Value.Date);
        }
    }
}
