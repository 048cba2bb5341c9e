/*
 * Checks how IFoodBenefitsEBTService builds this period's issuances for the two participants of
 * the family the shell loads, mother first and infant second. Each test starts a fresh shell and
 * changes one participant's certification, package or saved issuances. It then calls
 * InitializeIssuances and reads the new issuances, their food quantities, and the service's alerts
 * and flags. The period runs from the first to the last day of the current month. One test
 * rewrites SystemParameters.xml to allow proration and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    public class IssuancesTests
    {
        /// <summary>
        /// The first day of the current month, so 1 March for any day in March; every new issuance
        /// is expected to start here.
        /// </summary>
        private static readonly DateTime PeriodStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        private static cParticipantEBTIssuance NewIssuance(cParticipant part)
        {
            // New issuances are the ones marked isNew. SingleOrDefault gives null when there is
            // none and throws when a participant has two, so each call also checks for at most
            // one.
            return part.cParticipantEBTIssuanceList.SingleOrDefault(issuance => issuance.isNew);
        }

        private static decimal Quantity(cParticipantEBTIssuance issuance, string container)
        {
            // Finds the issued food by container id; Single throws unless exactly one food uses
            // that container.
            return issuance.cParticipantEBTIssueFoodList.Single(food => food.PCon_ID == new Guid(container)).Quantity;
        }

        [Fact]
        public void EachEligibleParticipantGetsOneIssuanceForTheCurrentPeriodWithItsPackageQuantities()
        {
            IFoodBenefitsEBTService benefits = ShellRun.Start().Services.Get<IFoodBenefitsEBTService>();

            benefits.InitializeIssuances();

            cParticipant[] parts = benefits.CurrentBenefitFamily.CurrentParticipants.ToArray();
            Assert.Equal(2, parts.Length);
            cParticipantEBTIssuance mother = NewIssuance(parts[0]);
            cParticipantEBTIssuance infant = NewIssuance(parts[1]);
            Assert.Equal(PeriodStart, mother.FirstUseDtDate);
            // The last usable day is the day before next month's first, e.g. 31 January for a
            // January period.
            Assert.Equal(PeriodStart.AddMonths(1).AddDays(-1), mother.LastUseDtDate);
            Assert.Equal("Postpartum", mother.PackageName);
            Assert.Equal(4, Quantity(mother, "00000000-0000-0000-0004-000000001001"));
            Assert.Equal(47, Quantity(mother, "00000000-0000-0000-0004-000000019000"));
            // Besides the two containers checked above, the mother's issuance holds exactly two
            // more foods.
            Assert.Equal(4, mother.cParticipantEBTIssueFoodList.Count);
            Assert.Equal(9, Quantity(infant, "00000000-0000-0000-0004-000000021001"));
            Assert.True(benefits.HasNewBenefits);
            Assert.Empty(benefits.CurrentAlerts);

            // After the new issuances are removed, NewIssuance finds none for any participant.
            benefits.RemoveAllNewIssuances();
            Assert.All(parts, part => Assert.Null(NewIssuance(part)));
        }

        [Fact]
        public void AParticipantWithNoCertificationInForceGetsAnAlertAndNoIssuance()
        {
            IFoodBenefitsEBTService benefits = ShellRun.Start().Services.Get<IFoodBenefitsEBTService>();
            cParticipant infant = benefits.CurrentBenefitFamily.CurrentParticipants[1];
            // The infant's certification now ends the day before the period starts, so none is in
            // force during the period.
            infant.cCertificationList[0].CertificationEndDtToUse = PeriodStart.AddDays(-1);

            benefits.InitializeIssuances();

            Assert.Null(NewIssuance(infant));
            Assert.NotNull(NewIssuance(benefits.CurrentBenefitFamily.CurrentParticipants[0]));
            // The infant is skipped with one alert, number 10208, that names it, while the mother
            // still gets her issuance.
            Alert alert = Assert.Single(benefits.CurrentAlerts);
            Assert.Contains(infant.FullNameFirstNameFirst, alert.Alert);
            Assert.Equal("10208", alert.Number);
        }

        /// <summary>Next month was issued last week; an older record of it carries no creation date.</summary>
        [Fact]
        public void ASavedPeriodThatIsNoLongerAvailableIsWithdrawn()
        {
            IFoodBenefitsEBTService benefits = ShellRun.Start().Services.Get<IFoodBenefitsEBTService>();
            cParticipant mother = benefits.CurrentBenefitFamily.CurrentParticipants[0];
            DateTime next = PeriodStart.AddMonths(1);
            // Adds two already-saved (isNew false) issuances for next month: one created a week
            // ago and one with no creation date.
            foreach (DateTimeOffset? created in new DateTimeOffset?[] { DateTimeOffset.Now.AddDays(-7), null })
                mother.cParticipantEBTIssuanceList.Add(new cParticipantEBTIssuance { isNew = false, EBTIssueTypeCd = "ISSU", CreateDt = created, FirstUseDt = next, FirstUseDtAsSaved = next, LastUseDt = next.AddMonths(1).AddDays(-1), LastUseDtAsSaved = next.AddMonths(1).AddDays(-1) });

            benefits.InitializeIssuances();

            // Sorting the codes makes the check independent of order. There must be one new ISSU
            // for this month and exactly one REMO, even though two saved records cover next month.
            Assert.Equal(new[] { "ISSU", "REMO" }, mother.cParticipantEBTIssuanceList.Where(issuance => issuance.isNew).Select(issuance => issuance.EBTIssueTypeCd).OrderBy(code => code));
            Assert.True(benefits.HasRemovedBenefits);
        }

        /// <summary>4.00003 gallons are 512.00384 fluid ounces, 512.00 rounded: the rule's maximum, not past it.</summary>
        [Fact]
        public void AQuantityWhoseUnitsRoundToTheRulesMaximumIsIssued()
        {
            IFoodBenefitsEBTService benefits = ShellRun.Start().Services.Get<IFoodBenefitsEBTService>();
            cParticipant mother = benefits.CurrentBenefitFamily.CurrentParticipants[0];
            // Raises the mother's container 1001 quantity just above the 4 the first test expects.
            // The excess vanishes in rounding, so no over-maximum alert may appear.
            mother.cParticipantRXList[0].cFIFoodItemList.Single(item => item.ContainerID == new Guid("00000000-0000-0000-0004-000000001001")).ItemQt = 4.00003m;

            benefits.InitializeIssuances();

            Assert.NotNull(NewIssuance(mother));
            Assert.Empty(benefits.CurrentAlerts);
        }

        [Fact]
        public void AProvisionalCertificationWithNoProofMissingStillGetsItsIssuance()
        {
            IFoodBenefitsEBTService benefits = ShellRun.Start().Services.Get<IFoodBenefitsEBTService>();
            cParticipant infant = benefits.CurrentBenefitFamily.CurrentParticipants[1];
            // Marking the infant's certification provisional (PROV) must not hold back its
            // issuance when no proof is recorded as missing.
            infant.cCertificationList[0].ApplicationTypeCd = "PROV";

            benefits.InitializeIssuances();

            Assert.NotNull(NewIssuance(infant));
            Assert.Empty(benefits.CurrentAlerts);
        }

        /// <summary>
        /// A certification that ends on the period's first day leaves no days past it, whatever the
        /// day of the issue: the 1/3 package comes, not the 2/3 one.
        /// </summary>
        [Fact]
        public void WithProrationAllowedACertificationEndingOnThePeriodsFirstDayGetsTheOneThirdPackage()
        {
            string parameters = Path.Combine(ShellRun.Folder, "Data", "SystemParameters.xml");
            string text = File.ReadAllText(parameters);
            // Turns ProrateAllowed from NO to YES by replacing the exact XML text; if that text is
            // not found, the file stays unchanged. The write comes before ShellRun.Start so that
            // the shell starts with the new value.
            File.WriteAllText(parameters, text.Replace("ProrateAllowed</Name><ParameterTypeCd>CHAR</ParameterTypeCd><CharacterValue>NO<", "ProrateAllowed</Name><ParameterTypeCd>CHAR</ParameterTypeCd><CharacterValue>YES<"));
            // The finally block writes the saved original text back, so later tests see proration
            // off again.
            try
            {
                IFoodBenefitsEBTService benefits = ShellRun.Start().Services.Get<IFoodBenefitsEBTService>();
                cParticipant mother = benefits.CurrentBenefitFamily.CurrentParticipants[0];
                // Ending the certification on PeriodStart leaves no days past the period's first
                // day.
                mother.cCertificationList[0].CertificationEndDtToUse = PeriodStart;
                // Gives the package two new sub-package ids, each with one line for container
                // 1001: 1 unit under SRx1_ID and 2 under SRX2_ID.
                cParticipantRX package = mother.cParticipantRXList[0];
                package.SRx1_ID = Guid.NewGuid();
                package.SRX2_ID = Guid.NewGuid();
                package.cFIFoodItemList.Add(new cFIFoodItem { SRX_ID = package.SRx1_ID, FISeqNr = 1, ContainerID = new Guid("00000000-0000-0000-0004-000000001001"), ItemQt = 1, OddEvenCd = "BOTH" });
                package.cFIFoodItemList.Add(new cFIFoodItem { SRX_ID = package.SRX2_ID, FISeqNr = 1, ContainerID = new Guid("00000000-0000-0000-0004-000000001001"), ItemQt = 2, OddEvenCd = "BOTH" });

                benefits.InitializeIssuances();

                cParticipantEBTIssuance issuance = NewIssuance(mother);
                Assert.Equal(PeriodStart, issuance.FirstUseDtDate);
                // Only the SRx1_ID line is issued, 1 unit as a single food, with ProrationCd "1",
                // while the period still starts on its first day.
                Assert.Equal(1, Quantity(issuance, "00000000-0000-0000-0004-000000001001"));
                Assert.Single(issuance.cParticipantEBTIssueFoodList);
                Assert.Equal("1", issuance.ProrationCd);
            }
            finally
            {
                File.WriteAllText(parameters, text);
            }
        }
    }
}
