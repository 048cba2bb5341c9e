using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices.Interface.Services;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    /// <summary>The derived rules of the benefit family entities that the jobs rest on, and the family file's round trip.</summary>
    public class ClinicDataModuleTests
    {
        /// <summary>
        /// Whole months from birth to a date: a month is complete on the same day of the month, or
        /// on the month's last day when it is shorter; born after the date gives a negative age.
        /// </summary>
        [Theory]
        [InlineData("2026-10-05", "2026-12-04", 1)]
        [InlineData("2026-10-05", "2026-12-05", 2)]
        [InlineData("2026-01-31", "2026-02-27", 0)]
        [InlineData("2026-01-31", "2026-02-28", 1)]
        [InlineData("2026-01-31", "2026-03-30", 1)]
        [InlineData("2026-01-31", "2026-03-31", 2)]
        [InlineData("2024-02-29", "2025-02-28", 12)]
        [InlineData("2021-12-13", "2026-12-13", 60)]
        [InlineData("2026-12-20", "2026-12-13", -1)]
        public void AgeInMonthsCountsWholeMonths(string birth, string asOf, int expected)
        {
            Assert.Equal(expected, new cParticipant().CalculateAgeInMonths(DateTime.Parse(birth), DateTime.Parse(asOf)));
        }

        [Fact]
        public void AgeInMonthsIsTheAgeToday()
        {
            DateTime today = DateTime.Now.Date;

            Assert.Equal(7, new cParticipant { BirthDt = today.AddMonths(-7) }.AgeInMonths);
            Assert.Equal(6, new cParticipant { BirthDt = today.AddMonths(-7).AddDays(1) }.AgeInMonths);
            Assert.Equal(0, new cParticipant().AgeInMonths);
        }

        /// <summary>
        /// The certification in force on a date runs from its start through its end date; of two
        /// that overlap the later started wins; a terminated one is still returned, since the
        /// callers read its termination.
        /// </summary>
        [Fact]
        public void CertificationAsOfIsTheOneInForceOnTheDate()
        {
            cCertification first = new cCertification { StartDt = new DateTime(2026, 1, 1), CertificationEndDtToUse = new DateTime(2026, 7, 31) };
            cCertification second = new cCertification
            {
                StartDt = new DateTime(2026, 7, 1),
                CertificationEndDtToUse = new DateTime(2026, 12, 31),
                CurrentCertificationTerm = new cCertificationTermination { CertTermReasonCd = "V", EffectiveDtToUse = new DateTime(2026, 10, 15) },
            };
            cParticipant part = new cParticipant();
            part.cCertificationList.Add(first);
            part.cCertificationList.Add(second);

            Assert.Null(part.CertificationAsOf(new DateTime(2025, 12, 31)));
            Assert.Same(first, part.CertificationAsOf(new DateTime(2026, 1, 1)));
            Assert.Same(first, part.CertificationAsOf(new DateTime(2026, 6, 30, 18, 0, 0)));
            Assert.Same(second, part.CertificationAsOf(new DateTime(2026, 7, 1)));
            Assert.Same(second, part.CertificationAsOf(new DateTime(2026, 7, 31)));
            Assert.Same(second, part.CertificationAsOf(new DateTime(2026, 11, 1)));
            Assert.Same(second, part.CertificationAsOf(new DateTime(2026, 12, 31)));
            Assert.Null(part.CertificationAsOf(new DateTime(2027, 1, 1)));
        }

        /// <summary>
        /// On the sample the active card is 6001000000000002 and the hot card 6001000000000001, as
        /// the issuance service sees them; with a second hot card, the one hot-carded last is the
        /// current hot card wherever it stands in the list.
        /// </summary>
        [Fact]
        public void TheCurrentActiveAndHotCardsOfTheIncomeFamily()
        {
            WorkItem root = ShellRun.Start();
            IFoodIssuanceEBTService issuance = root.Services.Get<IFoodIssuanceEBTService>();
            cIncomeFamily family = root.Services.Get<IClinicServicesDataModuleService>().CurrentIncomeFamily;

            Assert.Equal(6001000000000002M, issuance.CurrentActiveCard.CardNr);
            Assert.Equal(6001000000000001M, issuance.CurrentHotCard.CardNr);

            cEBTCard later = new cEBTCard { CardNr = 6001000000000003M, IsAHotCard = true };
            later.cEBTCardTransactionList.Add(new cEBTCardTransaction { EBTTransactionTypeCd = "HOTC", TransactionDt = new DateTime(2026, 12, 10) });
            family.cEBTCardList.Insert(0, later);

            Assert.Same(later, family.CurrentHotCard);
            Assert.Equal(6001000000000002M, family.CurrentActiveCard.CardNr);
        }

        /// <summary>The issuances InitializeIssuances builds, saved and the family loaded again, are the same, saved and linked to their participant.</summary>
        [Fact]
        public void ASavedFamilyLoadsWithTheSameIssuances()
        {
            WorkItem root = ShellRun.Start();
            IFoodBenefitsEBTService benefits = root.Services.Get<IFoodBenefitsEBTService>();
            IClinicServicesDataModuleService clinic = root.Services.Get<IClinicServicesDataModuleService>();
            Func<IEnumerable<string>> issuances = () => clinic.BenefitFamily.AllParticipants.SelectMany(part => part.cParticipantEBTIssuanceList).Select(issue =>
                string.Join("|", issue.ID, issue.Part_ID, issue.PRx_ID, issue.Cln_ID, issue.DerivedProfileID, issue.EBTIssueTypeCd, issue.PackageName, issue.ProrationCd,
                    issue.CreateDt, issue.FirstUseDt, issue.FirstUseDtAsSaved, issue.LastUseDt, issue.LastUseDtAsSaved, issue.NewPackage, issue.Issued, issue.Removed)
                + ": " + string.Join(", ", issue.cParticipantEBTIssueFoodList.Select(food => string.Join("|", food.ID, food.PEBTI_ID, food.PCon_ID, food.Quantity, food.FirstUseDt, food.LastUseDt)))).ToList();

            benefits.InitializeIssuances();
            List<string> built = issuances().ToList();
            clinic.SaveBenefitFamily();
            clinic.GetBenefitFamily(ShellRun.SampleFamilyId);

            Assert.False(clinic.LastSaveServiceMessage);
            Assert.Equal(2, built.Count);
            Assert.Equal(built, issuances());
            foreach (cParticipant part in clinic.BenefitFamily.AllParticipants)
                Assert.All(part.cParticipantEBTIssuanceList, issue => Assert.True(!issue.isNew && issue.ParticipantReference == part));
        }
    }
}
