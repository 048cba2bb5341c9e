/*
 * Checks that starting the shell registers the module's five EBT services under their interfaces.
 * It also checks that, after the clinic data module loads the family again, the distribution
 * service's new issuances and the benefits service's income family are the reloaded objects. The
 * test gives each participant a new issuance, saves the family, reloads it, and compares against
 * the reloaded participants.
 */
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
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
            IDistributionPurchaseEBTService distribution = Assert.IsType<DistributionPurchaseEBTService>(root.Services.Get<IDistributionPurchaseEBTService>());
            Assert.IsType<PendingBenefitValidationEBTService>(root.Services.Get<IPendingBenefitValidationEBTService>());

            // The distribution service holds the new issuances of the family loaded; when the data
            // module loads the family again it publishes BenefitFamilyDatasetEntityRefreshed, and
            // the services move to the reloaded family's issuances and income family.
            IFoodBenefitsEBTService benefits = root.Services.Get<IFoodBenefitsEBTService>();
            // InitializeIssuances must run first, so that each current participant has an issuance
            // at index 0 to hand to the distribution service.
            benefits.InitializeIssuances();
            benefits.CurrentBenefitFamily.CurrentParticipants.ForEach(part => distribution.AddToNewIssuances(part.cParticipantEBTIssuanceList[0]));
            IClinicServicesDataModuleService clinic = root.Services.Get<IClinicServicesDataModuleService>();
            clinic.SaveBenefitFamily();

            // The checks below compare against the reloaded family's objects. They fail if the
            // services keep references from before this reload.
            clinic.GetBenefitFamily(ShellRun.SampleFamilyId);

            // Takes each reloaded participant's first issuance, in participant order, to compare
            // with NewIssuances.
            cParticipantEBTIssuance[] reloaded = clinic.BenefitFamily.CurrentParticipants.Select(part => part.cParticipantEBTIssuanceList[0]).ToArray();
            Assert.Equal(reloaded, distribution.NewIssuances);
            Assert.All(distribution.NewIssuances, issuance => Assert.Contains(issuance.ParticipantReference, clinic.BenefitFamily.CurrentParticipants));
            Assert.Same(clinic.BenefitFamily.cIncomeFamilyList[0], benefits.CurrentIncomeFamily);
        }
    }
}
