using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.Shell;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class ValidateTests
    {
        /// <summary>Cancels every online read, as a screen asking for the account may.</summary>
        public class ReadCanceller
        {
            [EventSubscription("BeforeReadFromCardOnline")]
            public void BeforeRead(object sender, EventArgs<bool> e)
            {
                e.Data = false;
            }
        }

        /// <summary>
        /// Online, a pending (unsent) issuance that the account holds only gets its send flags; one the
        /// account lacks is sent again. The code reports NoChange for both. When the account cannot be
        /// read, the failure is reported.
        /// </summary>
        [Fact]
        public void APendingIssuanceIsMarkedSentWhenOnTheAccountAndSentAgainWhenMissing()
        {
            WorkItem root = ShellRun.Start(online: true);
            Program.RunJob(root, "issue", TextWriter.Null);
            cEBTIssuance last = root.Services.Get<IClinicServicesDataModuleService>().CurrentIncomeFamily.CurrentActiveCard.cEBTIssuanceList.Last();

            last.SendDt = null;
            last.SendFileNm = null;
            Assert.Contains("validation: NoChange", Run(root, "validate"));
            Assert.Equal("CDP", last.SendFileNm);

            last.SendDt = null;
            last.SendFileNm = null;
            Directory.Delete(Path.Combine(ShellRun.Folder, "TestCards"), true);
            Assert.Contains("validation: NoChange", Run(root, "validate"));
            Assert.Equal("CDP", last.SendFileNm);
            Assert.Contains("Milk", Run(root, "read"));

            last.SendDt = null;
            last.SendFileNm = null;
            root.Items.Add(new ReadCanceller());
            root.Services.Get<IFoodIssuanceEBTService>().ResetCardService();
            Assert.Contains("validation: OfflineFailureNotHandled", Run(root, "validate"));
            Assert.Null(last.SendFileNm);
        }

        private static string Run(WorkItem root, string job)
        {
            StringWriter output = new StringWriter();
            Program.RunJob(root, job, output);
            return output.ToString();
        }
    }
}
