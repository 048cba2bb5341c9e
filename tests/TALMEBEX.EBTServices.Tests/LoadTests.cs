using Microsoft.Practices.CompositeUI;
using TALMEBEX.EBTServices.Interface.Services;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingTheModuleRegistersItsServicesAndWiresTheRefreshTopic()
        {
            WorkItem root = ShellRun.Start();

            Assert.IsType<FoodIssuanceEBTService>(root.Services.Get<IFoodIssuanceEBTService>());
            Assert.IsType<FoodBenefitsEBTService>(root.Services.Get<IFoodBenefitsEBTService>());
            Assert.IsType<CardEBTService>(root.Services.Get<ICardEBTService>());
            Assert.IsType<DistributionPurchaseEBTService>(root.Services.Get<IDistributionPurchaseEBTService>());
            var validation = Assert.IsType<PendingBenefitValidationEBTService>(root.Services.Get<IPendingBenefitValidationEBTService>());

            // The family load publishes BenefitFamilyDatasetEntityRefreshed, which clears the
            // income family that the built services had cached.
            IFoodBenefitsEBTService benefits = root.Services.Get<IFoodBenefitsEBTService>();
            Assert.NotNull(benefits.CurrentIncomeFamily);
        }
    }
}
