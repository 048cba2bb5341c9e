/*
 * Tests reading the active card through ICardEBTService. A card file with two monthly periods is
 * written directly, read back as a dictionary keyed by IssuanceDates, and checked for dates, items
 * and quantities. A second test checks that a read for a card number with no file throws
 * CardServiceReadCardException and leaves the read flag false. Period builds one month's
 * BenefitsData for given item codes and unit strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EDISDataDefinitions;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Shell;
using TALMEBEX.Stubs.EBTProcessor;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class ReadTests
    {
        internal static BenefitsData Period(DateTime first, string[] itemCodes, string[] units)
        {
            // EndDate is first plus one month minus one day, which is the last day of that month.
            return new BenefitsData
            {
                StartDate = first.ToString("yyyy/MM/dd"), EndDate = first.AddMonths(1).AddDays(-1).ToString("yyyy/MM/dd"),
                IssueDate = DateTime.Today.ToString("yyyy/MM/dd"), IssueTime = "0930", IssuingSiteID = "03012",
                ItemCode = itemCodes.ToList(), AvailableUnits = units.ToList()
            };
        }

        [Fact]
        public void ACardHoldingTwoPeriodsReadsBackAsTwoPeriodsWithTheirItemsAndQuantities()
        {
            WorkItem root = ShellRun.Start();
            DateTime thisPeriod = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Writes the card's file straight to disk with two periods, this month and next, so
            // the read does not depend on any job.
            CardFile.Write("6001000000000002", false, Guid.Empty, "6001000000000002", new BenefitsData[0], new[]
            {
                Period(thisPeriod, new[] { "01001", "21001" }, new[] { "400", "900" }),
                Period(thisPeriod.AddMonths(1), new[] { "03000" }, new[] { "150" })
            }, "1");
            ICardEBTService card = root.Services.Get<ICardEBTService>();

            Dictionary<IssuanceDates, ClientList<IssuanceItem>> onCard;
            Assert.True(card.ReadActiveCard(out onCard));

            Assert.True(card.CardReadSuccessfully);
            // Sorting by FirstDate gives a fixed order to check, whatever order the dictionary
            // holds.
            var periods = onCard.OrderBy(period => period.Key.FirstDate).ToList();
            Assert.Equal(2, periods.Count);
            Assert.Equal(new[] { thisPeriod, thisPeriod.AddMonths(1) }, periods.Select(period => period.Key.FirstDate));
            Assert.Equal(new[] { thisPeriod.AddMonths(1).AddDays(-1), thisPeriod.AddMonths(2).AddDays(-1) }, periods.Select(period => period.Key.LastDate));
            // Units read back divided by 100: "400" is 4.00 and "900" is 9.00.
            Assert.Equal(new[] { "01001:4.00", "21001:9.00" }, periods[0].Value.Select(item => item.CatSubCatCode + ":" + item.Quantity.ToString("0.00")));
            // "150" reads as 1.50.
            Assert.Equal(new[] { "03000:1.50" }, periods[1].Value.Select(item => item.CatSubCatCode + ":" + item.Quantity.ToString("0.00")));
            // Keys match as Equals does: a period by its days, an item by its container.
            Assert.True(onCard.ContainsKey(new IssuanceDates(thisPeriod.AddHours(9), thisPeriod.AddMonths(1).AddDays(-1).AddHours(9))));
            IssuanceItem milk = periods[0].Value[0];
            // An item with another period but the same container is found in the set, so
            // IssuanceItem's equality and hash follow the container.
            Assert.Contains(new IssuanceItem(milk.Category, milk.SubCategory, periods[1].Key, milk.ContainerID), new HashSet<IssuanceItem>(periods[0].Value));
        }

        [Fact]
        public void AReadOfACardThatIsNotInTheReaderThrows()
        {
            WorkItem root = ShellRun.Start();
            // The issue job writes a card file for the family's real card number.
            Program.RunJob(root, "issue", new StringWriter());
            // No card file was written under this number.
            root.Services.Get<IClinicServicesDataModuleService>().CurrentIncomeFamily.CurrentActiveCard.CardNr = 6001000000000009;
            IFoodIssuanceEBTService issuance = root.Services.Get<IFoodIssuanceEBTService>();
            issuance.ResetCardService();

            Assert.Throws<CardServiceReadCardException>(() => issuance.ReadItemsOnCard());
            // The failed read leaves CardReadSuccessfully false.
            Assert.False(root.Services.Get<ICardEBTService>().CardReadSuccessfully);
        }
    }
}
