using System;
using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.EDISDataDefinitions;
using TALMEBEX.Shell;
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

            var issued = Assert.Single(history.IssuedItemsList);
            Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), issued.IssuanceStartDate);
            Assert.Contains(issued.EBTIssuedFoods, food => food.MdmFoodId == 1001 && food.UnitsIssued == 4);
            IssuanceDates dates = Assert.Single(history.IssuanceDatesList);
            Assert.Equal(issued.IssuanceStartDate, dates.Date);
            Assert.False(dates.IsReissued);
        }

        [Fact]
        public void ABlankCardNumberReturnsNull()
        {
            WorkItem root = ShellRun.Start();
            Program.RunJob(root, "issue", new StringWriter());
            var service = (FoodIssuanceEBTService)root.Services.Get<IFoodIssuanceEBTService>();
            cParticipant mother = service.CurrentBenefitFamily.CurrentParticipants.First();
            mother.EBTAccountNumber = " ";

            Assert.Null(service.RetrieveIssuanceSummary(mother.EBTAccountNumber));
            Assert.Null(service.RetrieveFoodIssuancePersonHistory(mother, DateTime.Today.AddYears(-1), DateTime.Today));
        }
    }
}
