/*
 * Pairs a participant with a decimal quantity, and supplies a comparer that orders participants,
 * alone or inside such a pair, by participant type and then by age.
 */
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using System;
using System.Collections.Generic;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    public class ParticipantQuantity
    {
        public cParticipant Participant;
        public decimal Quantity;

        public ParticipantQuantity()
        { }

        public ParticipantQuantity(cParticipant part, decimal qty)
        {
            Participant = part;
            Quantity = qty;
        }
    }

    public class ParticipantComparerByType : IComparer<ParticipantQuantity>, IComparer<cParticipant>
    {
        int IComparer<cParticipant>.Compare(cParticipant x, cParticipant y)
        {
            int preferenceForX = PreferenceOfParticipant(x);
            int preferenceForY = PreferenceOfParticipant(y);

            return preferenceForX.CompareTo(preferenceForY);
        }

        int IComparer<ParticipantQuantity>.Compare(ParticipantQuantity x, ParticipantQuantity y)
        {
            int preferenceForX = PreferenceOfParticipant(x.Participant);
            int preferenceForY = PreferenceOfParticipant(y.Participant);

            return preferenceForX.CompareTo(preferenceForY);
        }

        private int PreferenceOfParticipant(cParticipant part)
        {
            int value, ageScore = part.AgeInMonths;

            switch (part.CurrentParticipantTypeCd)
            {
                case "N":
                    value = 10000;
                    break;
                case "C":
                    value = 20000;
                    break;
                case "P":
                    value = 30000;
                    break;
                case "I":
                    value = 40000;
                    break;
                case "B":
                    value = 50000;
                    break;
                default:
                    value = 0;
                    break;
            }

            return value - ageScore;
        }
    }



}
