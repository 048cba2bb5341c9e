using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.Shell;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class ValidateTests
    {
        /// <summary>
        /// Online, a pending (unsent) issuance that the account holds only gets its send flags; one the
        /// account lacks is sent again. The code reports NoChange for both.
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
        }

        private static string Run(WorkItem root, string job)
        {
            StringWriter output = new StringWriter();
            Program.RunJob(root, job, output);
            return output.ToString();
        }
    }
}
