/*
 * Tests the "purchase" job, which records a purchase of the sample family's direct-ship formula.
 * The tests cover its report lines, the undistributed-food row saved into the income family, the
 * max-units alert, and rollback. Purchase starts the shell, runs the job and returns the captured
 * report. Formula finds the direct-ship item across every period of ItemsToIssue. Undistributed
 * reads the current income family's rows without reloading, so it reflects Save and Rollback on
 * the purchase service directly.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Shell;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class PurchaseTests
    {
        private static WorkItem Purchase(out string output)
        {
            WorkItem root = ShellRun.Start();
            StringWriter writer = new StringWriter();
            Program.RunJob(root, "purchase", writer);
            // The report is read only after the job ends, so tests can match whole lines of it.
            output = writer.ToString();
            return root;
        }

        private static IssuanceItem Formula(IDistributionPurchaseEBTService purchase)
        {
            // Single throws unless exactly one direct-ship item is to be issued.
            return purchase.ItemsToIssue.Values.SelectMany(items => items).Single(item => item.DirectShipInd);
        }

        private static cEBTUndistributedFood[] Undistributed(WorkItem root)
        {
            return root.Services.Get<IClinicServicesDataModuleService>().CurrentIncomeFamily.cEBTUndistributedFoodList.ToArray();
        }

        [Fact]
        public void ADirectShipPurchaseIsReportedDistributedAndSavedIntoTheFamily()
        {
            WorkItem root = Purchase(out string output);

            // Before the purchase, 9 cans of formula are to be issued.
            Assert.Contains("Infant formula, powder - 9 12.4 oz can to issue: 9", output);
            Assert.Contains("purchased 1, saved: True", output);
            // The one purchased can takes the 9 to issue down to 8. It is counted as previous and
            // distributed, and nothing is left undistributed.
            Assert.Contains("to issue: 8.0, new 0, previous 1, total 1, distributed 1, undistributed 0", output);
            cEBTUndistributedFood saved = Assert.Single(Undistributed(root));
            Assert.Equal(Formula(root.Services.Get<IDistributionPurchaseEBTService>()).ContainerID, saved.PCon_ID);
            // The saved row is keyed by the formula's container and holds the one can purchased.
            Assert.Equal(1, saved.Quantity);
        }

        [Fact]
        public void ACardCorrectionOfAContainerNotInTheCatalogueIsPassedOver()
        {
            WorkItem root = ShellRun.Start();
            // The first of this month, so the correction falls within the current period.
            DateTime start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Guid.NewGuid gives a container that no catalogue entry can match.
            root.Services.Get<IClinicServicesDataModuleService>().CurrentIncomeFamily.CurrentActiveCard.cEBTAdjustmentTransactionList.Add(new cEBTAdjustmentTransaction
            {
                TransTypeCd = "MAN", TransactionDt = DateTimeOffset.Now,
                cEBTAdjustmentFoodList = { new cEBTAdjustmentFood { PCon_ID = Guid.NewGuid(), Quantity = 2, FirstUseDtAsSaved = start, LastUseDtAsSaved = start.AddMonths(1).AddDays(-1) } }
            });
            StringWriter output = new StringWriter();

            Program.RunJob(root, "purchase", output);

            // The same report line as a plain purchase shows that the unknown container changes
            // none of the counts.
            Assert.Contains("to issue: 8.0, new 0, previous 1, total 1, distributed 1, undistributed 0", output.ToString());
        }

        [Fact]
        public void AQuantityPastThePackageGivesTheMaxUnitsAlert()
        {
            IDistributionPurchaseEBTService purchase = Purchase(out _).Services.Get<IDistributionPurchaseEBTService>();

            // The purchased can counts against the package: issuing 9 more makes 10 cans.
            Formula(purchase).NewQuantity = 9;

            // Validation fails and reports its alerts through the out list.
            Assert.False(purchase.ValidateItemsToIssue(out ClientList<Alert> alerts));
            Alert alert = Assert.Single(alerts);
            // Exactly one alert, with this number, is expected.
            Assert.Equal("31044", alert.Number);
        }

        [Fact]
        public void RollbackRestoresTheSavedPurchaseAndDropsANewOne()
        {
            WorkItem root = Purchase(out _);
            IDistributionPurchaseEBTService purchase = root.Services.Get<IDistributionPurchaseEBTService>();
            // Saving the family first makes the one-can purchase the saved state that rollback
            // goes back to.
            root.Services.Get<IClinicServicesDataModuleService>().SaveBenefitFamily();

            // Raising the purchase to 3 and saving changes the row in the current income family.
            purchase.UpdatePurchasedFood(Formula(purchase), 3);
            purchase.SavePurchasedFood();
            Assert.Equal(3, Undistributed(root).Single().Quantity);
            purchase.RollbackPurchasedFood();
            // Rollback restores the saved quantity of 1.
            Assert.Equal(1, Undistributed(root).Single().Quantity);

            // Reloaded without the saved row, a new purchase is taken out again.
            root = ShellRun.Start();
            // Here the purchase is made but the family is never saved, so rollback removes the row
            // instead of restoring it.
            Program.RunJob(root, "purchase", new StringWriter());
            root.Services.Get<IDistributionPurchaseEBTService>().RollbackPurchasedFood();
            Assert.Empty(Undistributed(root));
        }
    }
}
