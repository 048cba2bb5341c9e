// Stand-in for the smart-card reader device and the online EBT processor: answers the card topics that
// CardEBTService publishes, synchronously, from the card files (CardFile). Add it to the root WorkItem.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Microsoft.Practices.CompositeUI.EventBroker;
using EDISDataDefinitions;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface;
using Topics = TALMEBEX.EBTServices.Interface.Constants.EventTopicNames;

namespace TALMEBEX.Stubs.EBTProcessor
{
    public class EBTProcessorStandIn
    {
        // The online topics have no constant in EventTopicNames; these are the names CardEBTService publishes.
        private const string ReadBenefitsTopic = "ReadBenefits";
        private const string UpdateBenefitsTopic = "UpdateBenefits";
        private const string ResendBenefitsTopic = "ResendBenefits";

        [EventPublication(Topics.GetCardReadBenefitList, PublicationScope.Global)]
        public event EventHandler<EventArgs<List<BenefitsData>>> CardReadBenefitList;

        [EventPublication(Topics.CardReaderTransactionSuccess, PublicationScope.Global)]
        public event EventHandler<EventArgs<bool>> CardReaderTransactionSuccess;

        [EventPublication(Topics.OnlineCardTransactionResult, PublicationScope.Global)]
        public event EventHandler<EventArgs<string>> OnlineCardTransactionResult;

        /// <summary>Every card is in the reader except the one that setting CardNotInReader names.</summary>
        private static bool InReader(string cardNr)
        {
            return cardNr != ConfigurationManager.AppSettings["CardNotInReader"];
        }

        [EventSubscription(Topics.GetCardStatus)]
        public void GetCardStatus(object sender, EventArgs<string> e)
        {
            CardReaderTransactionSuccess(this, new EventArgs<bool>(InReader(e.Data)));
        }

        [EventSubscription(Topics.ReadBenefitsFromCard)]
        public void ReadBenefitsFromCard(object sender, EventArgs<string, bool> e)
        {
            bool inReader = InReader(e.First);
            if (inReader)
            {
                CardReadBenefitList(this, new EventArgs<List<BenefitsData>>(CardFile.PeriodsOf(e.First)));
            }
            CardReaderTransactionSuccess(this, new EventArgs<bool>(inReader));
        }

        /// <summary>
        /// The batch holds the periods to keep or write and, for periods to clear, a void marker: the single
        /// item code "1" with 0 units.
        /// </summary>
        [EventSubscription(Topics.WriteBenefitsToCard)]
        public void WriteBenefitsToCard(object sender, EventArgs<string, List<bool>, List<BenefitsData>, cIncomeFamily, cFamilyClinic> e)
        {
            bool inReader = InReader(e.First);
            if (inReader)
            {
                List<BenefitsData> voids = e.Third.FindAll(data => data.ItemCode.Count == 1 && data.ItemCode[0] == "1");
                CardFile.Write(e.First, false, e.Fourth.ID, e.First, voids, e.Third.Except(voids).ToList(), DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            }
            CardReaderTransactionSuccess(this, new EventArgs<bool>(inReader));
        }

        [EventSubscription(ReadBenefitsTopic)]
        public void ReadBenefits(object sender, EventArgs<long, cIncomeFamily, string, bool> e)
        {
            CardReadBenefitList(this, new EventArgs<List<BenefitsData>>(CardFile.PeriodsOf(e.First.ToString())));
            OnlineCardTransactionResult(this, new EventArgs<string>("S"));
        }

        /// <summary>
        /// Transaction type "003" voids the listed periods, "001" writes them. The account gives each written
        /// period its issuing site id (the clinic's last unique issuance number) as a unique benefit id, in the
        /// caller's own records, which CardEBTService keeps as the account's new contents.
        /// </summary>
        [EventSubscription(UpdateBenefitsTopic)]
        public void UpdateBenefits(object sender, EventArgs<long, cBenefitFamily, string, List<BenefitsData>, string, string> e)
        {
            var none = new List<BenefitsData>();
            bool isVoid = e.Fifth == "003";
            foreach (BenefitsData data in isVoid ? none : e.Fourth)
            {
                long benefitId;
                if (long.TryParse(data.IssuingSiteID, out benefitId) && !data.AllUniqueBenefitIDs.Contains(benefitId))
                {
                    data.AllUniqueBenefitIDs.Add(benefitId);
                }
            }
            cIncomeFamily incomeFamily = e.Second.cIncomeFamilyList.Find(family => family.EconomicUnitNr == e.First);
            CardFile.Write(e.First.ToString(), true, incomeFamily == null ? Guid.Empty : incomeFamily.ID, e.Third, isVoid ? e.Fourth : none, isVoid ? none : e.Fourth, e.Sixth);
            OnlineCardTransactionResult(this, new EventArgs<string>("S"));
        }

        /// <summary>
        /// Every write is applied at once, so nothing waits to be resent: 1000 (no change needed) when an
        /// account of that income family exists, else 1002 (the clinic sends the benefits again).
        /// </summary>
        [EventSubscription(ResendBenefitsTopic)]
        public void ResendBenefits(object sender, EventArgs<Guid, long> e)
        {
            bool held = CardFile.Numbers().Select(CardFile.Load).Any(file => file.Online && file.IncomeFamilyId == e.First);
            e.Second = held ? 1000L : 1002L;
            OnlineCardTransactionResult(this, new EventArgs<string>("S"));
        }
    }
}
