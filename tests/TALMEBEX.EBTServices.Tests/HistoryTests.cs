/*
 * Checks the participant history that FoodIssuanceEBTService builds from the card file once the
 * issue job has run. Each test starts a fresh shell and runs the "issue" job, sending its output
 * to a throwaway StringWriter. It then takes the family's first current participant, the mother,
 * whose card is read. One test rewrites the card through CardFile.Write and then through Save, so
 * that both the person history and the AR history must place each purchase under the right
 * issuance.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EDISDataDefinitions;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.EDISDataDefinitions;
using TALMEBEX.Shell;
using TALMEBEX.Stubs.EBTProcessor;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void AfterAnIssueTheParticipantsHistoryHoldsThatIssuance()
        {
            WorkItem root = ShellRun.Start();
            Program.RunJob(root, "issue", new StringWriter());
            var service = (FoodIssuanceEBTService)root.Services.Get<IFoodIssuanceEBTService>();
            cParticipant mother = service.CurrentBenefitFamily.CurrentParticipants.First();

            FoodIssuancePersonHistory history = service.RetrieveFoodIssuancePersonHistory(mother, DateTime.Today.AddYears(-1), DateTime.Today);

            // Assert.Single fails unless the issue job wrote exactly one period. That period must
            // start on the first day of this month, and food 1001 must carry 4 units.
            var issued = Assert.Single(history.IssuedItemsList);
            Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), issued.IssuanceStartDate);
            Assert.Contains(issued.EBTIssuedFoods, food => food.MdmFoodId == 1001 && food.UnitsIssued == 4);
            IssuanceDates dates = Assert.Single(history.IssuanceDatesList);
            Assert.Equal(issued.IssuanceStartDate, dates.Date);
            Assert.False(dates.IsReissued);
        }

        /// <summary>
        /// The card holds last month's and this month's benefits and a purchase of milk from this month's; its
        /// opening row (balance 0) lies a year back, then is gone, as in a history that never reached 0.
        /// </summary>
        [Fact]
        public void EachPurchaseBelongsToTheLatestIssuanceBeforeItAndKeepsItsOwnId()
        {
            WorkItem root = ShellRun.Start();
            Program.RunJob(root, "issue", new StringWriter());
            var service = (FoodIssuanceEBTService)root.Services.Get<IFoodIssuanceEBTService>();
            cParticipant mother = service.CurrentBenefitFamily.CurrentParticipants.First();
            string number = CardFile.NumberOf(mother.EBTAccountNumber);
            BenefitsData thisMonth = CardFile.Load(number).Periods.Single();
            DateTime lastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            // Last month's period holds one item, code 03000 with 100 units, which the history
            // reads as food 3000.
            BenefitsData previous = ReadTests.Period(lastMonth, new[] { "03000" }, new[] { "100" });
            thisMonth.AvailableUnits[0] = "300";
            // This month's first item is lowered to 300 units and both periods are written back,
            // which records a purchase under the transaction id "milk". Passing no voids keeps
            // both periods on the card.
            CardFile.Write(number, false, Guid.Empty, number, new BenefitsData[0], new[] { previous, thisMonth }, "milk");
            CardFile file = CardFile.Load(number);
            // The opening row (balance 0) now lies a year back. That is inside the two-year window
            // but before both issuances, which is why its IssuanceId is expected to be null. The
            // edit only reaches the card through Save.
            file.Transactions[0].TransactionDateTime = DateTime.Now.AddYears(-1);
            Save(number, file);

            FoodIssuancePersonHistory history = service.RetrieveFoodIssuancePersonHistory(mother, DateTime.Today.AddYears(-2), DateTime.Today);
            var arHistory = (FoodIssuancePersonHistory)service.RetrieveARFoodIssuancePersonHistory(mother, DateTime.Today.AddYears(-2));

            Assert.Equal(new[] { lastMonth, lastMonth.AddMonths(1) }, history.IssuedItemsList.Select(item => item.IssuanceStartDate));
            foreach (FoodIssuancePersonHistory each in new[] { history, arHistory })
            {
                // Purchases come in the file's transaction order. The opening row matches no
                // issuance, and the milk purchase belongs to this month's issuance, which is index
                // 1 when the issuances are in start-date order.
                Assert.Equal(new object[] { null, each.IssuedItemsList[1].ID }, each.PurchaseItemsList.Select(purchase => purchase.IssuanceId));
                Assert.Equal(new[] { file.Transactions[0].TransactionUniqueId, "milk" }, each.PurchaseItemsList.Select(purchase => purchase.TransactionUniqueId));
            }

            // With the opening row gone, the balance never reached 0 in the history. The milk
            // purchase must still come back alone in both histories.
            file.Transactions.RemoveAt(0);
            Save(number, file);
            Assert.Equal("milk", Assert.Single(service.RetrieveFoodIssuancePersonHistory(mother, DateTime.Today.AddYears(-2), DateTime.Today).PurchaseItemsList).TransactionUniqueId);
            Assert.Equal("milk", Assert.Single(service.RetrieveARFoodIssuancePersonHistory(mother, DateTime.Today.AddYears(-2)).PurchaseItemsList).TransactionUniqueId);
        }

        private static void Save(string number, CardFile file)
        {
            // Overwrites the card's XML under TestCards with the edited file. File.Create
            // truncates the old content first.
            using (var stream = File.Create(Path.Combine(ShellRun.Folder, "TestCards", number + ".xml")))
                new XmlSerializer(typeof(CardFile)).Serialize(stream, file);
        }

        [Fact]
        public void ABlankCardNumberReturnsNull()
        {
            WorkItem root = ShellRun.Start();
            Program.RunJob(root, "issue", new StringWriter());
            var service = (FoodIssuanceEBTService)root.Services.Get<IFoodIssuanceEBTService>();
            cParticipant mother = service.CurrentBenefitFamily.CurrentParticipants.First();
            // A card number of a single space counts as blank, so both the issuance summary and
            // the person history give null.
            mother.EBTAccountNumber = " ";

            Assert.Null(service.RetrieveIssuanceSummary(mother.EBTAccountNumber));
            Assert.Null(service.RetrieveFoodIssuancePersonHistory(mother, DateTime.Today.AddYears(-1), DateTime.Today));
        }
    }
}
