// Stand-in for the EBT processor's history service clients that FoodIssuanceEBTService.PersonHistory.cs calls: they answer from
// the card file (CardFile) of the card number asked for (offline its own file, online the account last written with it). Issuances are the periods the file holds; purchases are its
// transactions (the opening one with balance 0, then the units a write lowered). No adjustments are kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EDISDataDefinitions;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.Stubs.EBTProcessor;

namespace TALMEBEX.EDISDataDefinitions
{
    internal static class CardHistory
    {
        public static DateTime Date(string benefitDate)
        {
            return DateTime.ParseExact(benefitDate, "yyyy/MM/dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The file's transactions; a food id is the item code read as a number ("05012" is 5012).</summary>
        public static List<EbtCardHistoryTransaction> Transactions(string number)
        {
            CardFile file = CardFile.Load(CardFile.NumberOf(number));
            return file == null ? new List<EbtCardHistoryTransaction>() : file.Transactions.Select(transaction => new EbtCardHistoryTransaction
            {
                TransactionDateTime = transaction.TransactionDateTime,
                TransactionUniqueId = transaction.TransactionUniqueId,
                NewBalance = transaction.NewBalance,
                EBTFoods = transaction.ItemCode.Select((code, i) => new { code, i }).ToDictionary(item => int.Parse(item.code), item => transaction.Units[item.i])
            }).ToList();
        }
    }

    public class EbtIssuanceSummaryLibrary
    {
        /// <summary>The issuances of the card's file, one per period it holds; its ID is the file's number.</summary>
        public EbtAccountIssuanceSummary LoadFromEbtService(string ebtCardNumber)
        {
            string number = CardFile.NumberOf(ebtCardNumber);
            CardFile file = CardFile.Load(number);
            return new EbtAccountIssuanceSummary
            {
                ID = long.Parse(number),
                EBTAdjustments = new List<EbtAdjustment>(),
                EBTIssuanceList = (file?.Periods ?? new List<BenefitsData>()).Select(period => new EbtIssuance
                {
                    EbtCardNumber = ebtCardNumber,
                    DELIVERY_FULFIL_LOCATION_NAME = period.IssuingSiteID,
                    EBTCard = new List<EbtCard> { new EbtCard { EBTAccountNumber = ebtCardNumber } },
                    EBTUniquelIssuances = new List<EbtUniqueIssuance>
                    {
                        new EbtUniqueIssuance { UniqueIssuanceStartDate = CardHistory.Date(period.StartDate), IssuanceEndDate = CardHistory.Date(period.EndDate) }
                    },
                    EBTIssuedFoods = period.ItemCode.Select((code, i) => new EbtIssuedFood
                    {
                        MdmFoodID = int.Parse(code),
                        UnitsIssued = file.Units(period.AvailableUnits[i]),
                        DecimalUnitsIssued = file.Units(period.AvailableUnits[i])
                    }).ToList()
                }).ToList()
            };
        }
    }

    public class ConsumerControllerLibrary
    {
        /// <summary>One issuance ("ISSU") per period on the participant's account, with its first and last use dates.</summary>
        public List<cParticipantEBTIssuance> loadIssuDates(cParticipant participant)
        {
            return CardFile.PeriodsOf(CardFile.NumberOf(participant.EBTAccountNumber)).Select(period => new cParticipantEBTIssuance
            {
                Part_ID = participant.ID,
                EBTIssueTypeCd = "ISSU",
                FirstUseDtAsSaved = CardHistory.Date(period.StartDate),
                LastUseDtAsSaved = CardHistory.Date(period.EndDate)
            }).ToList();
        }
    }

    public class EbtControllerLibrary
    {
        /// <summary>The transactions of the file whose summary ID (its number) is given.</summary>
        public List<EbtCardHistoryTransaction> RetrieveEBTCardHistory(long summaryId)
        {
            return CardHistory.Transactions(summaryId.ToString());
        }

        /// <summary>The card's transactions; the files do not tell participants apart, so county and participant are not used.</summary>
        public List<EbtCardHistoryTransaction> RetrieveARHistory(string ebtAccountNumber, int countyId, int participantId)
        {
            return CardHistory.Transactions(ebtAccountNumber);
        }
    }
}
