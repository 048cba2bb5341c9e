/*
 * Tests the "issue" job, run through Program.RunJob on a freshly started shell. By smart card, it
 * checks the issuance saved into the family and the benefit period written to the card file.
 * Online, it checks the account file and the send fields. With a vetoed card write, it checks that
 * nothing is saved or written. CardAccessWatcher joins the root WorkItem's items so that its
 * subscriptions receive the card-access topics during the job, which means its Veto must be set
 * before the job runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.CompositeUI.EventBroker;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.Infrastructure.Interface;
using TALMEBEX.Shell;
using TALMEBEX.Stubs.EBTProcessor;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class IssueTests
    {
        /// <summary>Records the card accesses and vetoes the one named, as a screen asking for the card may.</summary>
        public class CardAccessWatcher
        {
            /// <summary>
            /// The access to refuse. When this is left null, every access passes, because no
            /// CardAccess value equals a null Veto.
            /// </summary>
            public CardAccess? Veto;
            /// <summary>
            /// One entry per event, in the order the events arrive: "before &lt;access&gt;" or
            /// "after &lt;access&gt; &lt;result&gt;".
            /// </summary>
            public List<string> Accesses = new List<string>();

            [EventSubscription("BeforeCardAccess")]
            public void BeforeCardAccess(object sender, EventArgs<CardAccess, bool> e)
            {
                Accesses.Add("before " + e.First);
                // Second is the answer handed back to the publisher. Setting it to false for the
                // vetoed access is why the veto test logs no matching "after" entry.
                e.Second = e.First != Veto;
            }

            [EventSubscription("AfterCardAccess")]
            public void AfterCardAccess(object sender, EventArgs<CardAccess, bool, string> e)
            {
                // Second is logged as True or False. The string argument is not recorded.
                Accesses.Add("after " + e.First + " " + e.Second);
            }
        }

        /// <summary>The active card of the family as saved, read back through the clinic data module.</summary>
        private static cEBTCard SavedActiveCard(WorkItem root)
        {
            IClinicServicesDataModuleService clinic = root.Services.Get<IClinicServicesDataModuleService>();
            // Loading the family again before reading the card means the test checks the family as
            // loaded, not objects the job still holds.
            clinic.GetBenefitFamily(ShellRun.SampleFamilyId);
            // Assumes the sample family has at least one income family with an active card.
            return clinic.BenefitFamily.cIncomeFamilyList[0].CurrentActiveCard;
        }

        [Fact]
        public void IssuingSavesTheIssuanceInTheFamilyAndWritesItsPeriodToTheCard()
        {
            WorkItem root = ShellRun.Start();
            CardAccessWatcher watcher = new CardAccessWatcher();
            // The watcher must be in root.Items before RunJob, or its handlers see none of the
            // job's card accesses.
            root.Items.Add(watcher);

            Program.RunJob(root, "issue", new StringWriter());

            // Filtering on "Write" keeps any read accesses of the job out of the check. Exactly
            // one before/after pair, with a True result, is expected.
            Assert.Equal(new[] { "before caWriteBenefits", "after caWriteBenefits True" }, watcher.Accesses.Where(access => access.Contains("Write")));
            cEBTIssuance issuance = Assert.Single(SavedActiveCard(root).cEBTIssuanceList);
            Assert.Equal("ISSU", issuance.EBTIssueTypeCd);
            Assert.Equal(new Guid("00000000-0000-0000-0008-000000000001"), issuance.InsertStfpID);
            Assert.Equal(new decimal[] { 4, 1, 3, 47, 9 }, issuance.cEBTIssuedFoodList.Select(food => food.Quantity));
            Assert.NotNull(Assert.Single(issuance.cEBTUniqueIssuanceList).UniqueIssuanceNr);
            Assert.All(root.Services.Get<IClinicServicesDataModuleService>().BenefitFamily.CurrentParticipants,
                part => Assert.True(Assert.Single(part.cParticipantEBTIssuanceList).Issued));

            CardFile card = CardFile.Load("6001000000000002");
            var period = Assert.Single(card.Periods);
            // ShellRun.Start shifts the sample family's dates by whole months, so the period
            // begins on the first of the current month.
            Assert.Equal(DateTime.Today.ToString("yyyy/MM/01"), period.StartDate);
            // The direct-ship formula is sent to the family, not loaded on the card.
            Assert.Equal(new[] { "01001", "03000", "05000", "19000" }, period.ItemCode);
            // The card holds each quantity times 100 as text: 4 becomes "400" and 47 becomes
            // "4700".
            Assert.Equal(new[] { "400", "100", "300", "4700" }, period.AvailableUnits);
        }

        [Fact]
        public void OnlineTheBenefitsGoToTheIncomeFamilysAccountAndTheIssuanceIsMarkedSent()
        {
            // online: true makes ShellRun rewrite the delivery method in the system parameters to
            // Online before the shell starts.
            WorkItem root = ShellRun.Start(online: true);

            Program.RunJob(root, "issue", new StringWriter());

            cEBTIssuance issuance = Assert.Single(SavedActiveCard(root).cEBTIssuanceList);
            Assert.Equal("CDP", issuance.SendFileNm);
            Assert.NotNull(issuance.SendDt);
            long number = Assert.Single(issuance.cEBTUniqueIssuanceList).UniqueIssuanceNr.Value;
            // Online, the benefits land in the file named "7001", which records the family's card
            // number.
            CardFile account = CardFile.Load("7001");
            Assert.Equal("6001000000000002", account.CardNumber);
            var period = Assert.Single(account.Periods);
            // Online units carry two decimals instead of hundredths: 4 becomes "4.00", not "400".
            Assert.Equal(new[] { "4.00", "1.00", "3.00", "47.00" }, period.AvailableUnits);
            // The account period carries the same unique issuance number that was saved with the
            // issuance.
            Assert.Equal(new[] { number }, period.AllUniqueBenefitIDs);
        }

        [Fact]
        public void AVetoedCardWriteLeavesTheFamilyAndTheCardAsTheyWere()
        {
            WorkItem root = ShellRun.Start();
            CardAccessWatcher watcher = new CardAccessWatcher { Veto = CardAccess.caWriteBenefits };
            root.Items.Add(watcher);

            Program.RunJob(root, "issue", new StringWriter());

            // Only the "before" entry appears. Once the write is vetoed, no "after" write event is
            // logged.
            Assert.Equal(new[] { "before caWriteBenefits" }, watcher.Accesses.Where(access => access.Contains("Write")));
            Assert.Empty(SavedActiveCard(root).cEBTIssuanceList);
            Assert.All(root.Services.Get<IClinicServicesDataModuleService>().BenefitFamily.CurrentParticipants,
                part => Assert.Empty(part.cParticipantEBTIssuanceList));
            // ShellRun.Start deleted the card folder, so a null load shows that no card file was
            // written.
            Assert.Null(CardFile.Load("6001000000000002"));
        }
    }
}
