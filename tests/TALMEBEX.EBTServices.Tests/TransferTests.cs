/*
 * Tests the "transfer" job on the lost-card family. The foods on the hot card's issuances are
 * collected before the job as container and quantity pairs. After the job, the active card as read
 * and the reloaded family's single TRAN issuance must both hold exactly those pairs, in a single
 * period starting on the first use date of the lost foods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.Shell;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class TransferTests
    {
        [Fact]
        public void TransferMovesTheHotCardsCurrentBenefitsToTheActiveCardAndTheFamily()
        {
            WorkItem root = ShellRun.Start(familyId: ShellRun.LostCardFamilyId);
            IClinicServicesDataModuleService clinic = root.Services.Get<IClinicServicesDataModuleService>();
            List<cEBTIssuedFood> lost = clinic.CurrentIncomeFamily.CurrentHotCard.cEBTIssuanceList.SelectMany(issue => issue.cEBTIssuedFoodList).ToList();
            // Sorting by container lets the comparisons ignore item order. The list is built
            // before the job runs.
            var expected = lost.Select(food => Tuple.Create(food.PCon_ID.Value, food.Quantity)).OrderBy(food => food.Item1);

            Program.RunJob(root, "transfer", new StringWriter());

            Dictionary<IssuanceDates, ClientList<IssuanceItem>> onCard;
            Assert.True(root.Services.Get<ICardEBTService>().ReadActiveCard(out onCard));
            var period = Assert.Single(onCard);
            // Only the date part is compared, since the period key is taken as a date.
            Assert.Equal(lost[0].FirstUseDtAsSaved.Date, period.Key.FirstDate);
            Assert.Equal(expected, period.Value.Select(item => Tuple.Create(item.ContainerID, item.Quantity)).OrderBy(item => item.Item1));

            // Loading the family again makes the checks below apply to the family as loaded, not
            // to objects the job still holds.
            clinic.GetBenefitFamily(ShellRun.LostCardFamilyId);
            cEBTIssuance transfer = Assert.Single(clinic.BenefitFamily.cIncomeFamilyList[0].CurrentActiveCard.cEBTIssuanceList);
            Assert.Equal("TRAN", transfer.EBTIssueTypeCd);
            Assert.Equal(expected, transfer.cEBTIssuedFoodList.Select(food => Tuple.Create(food.PCon_ID.Value, food.Quantity)).OrderBy(food => food.Item1));
        }
    }
}
