/*
 * Checks, online, that ResendBenefits returns the processor's id for the income family. The call
 * must report success with result "S". The id expected changes from 1002 before any issue to 1000
 * after an issue job.
 */
using System.IO;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Shell;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class ResendTests
    {
        [Fact]
        public void ResendBenefitsReturnsTheIdThatTheProcessorGaveForTheIncomeFamily()
        {
            WorkItem root = ShellRun.Start(online: true);
            ICardEBTService card = root.Services.Get<ICardEBTService>();

            Assert.Equal(1002L, card.ResendBenefits());
            Assert.True(card.LastCallSuccessful);
            Assert.Equal("S", card.LastOnlineResult);

            Program.RunJob(root, "issue", new StringWriter());

            Assert.Equal(1000L, card.ResendBenefits());
        }
    }
}
