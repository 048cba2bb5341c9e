using System;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    /// <summary>The derived rules of the benefit family entities that the jobs rest on.</summary>
    public class ClinicDataModuleTests
    {
        /// <summary>
        /// Whole months from birth to a date: a month is complete on the same day of the month, or
        /// on the month's last day when it is shorter; born after the date gives a negative age.
        /// </summary>
        [Theory]
        [InlineData("2026-10-05", "2026-12-04", 1)]
        [InlineData("2026-10-05", "2026-12-05", 2)]
        [InlineData("2026-01-31", "2026-02-28", 1)]
        [InlineData("2026-12-20", "2026-12-13", -1)]
        public void AgeInMonthsCountsWholeMonths(string birth, string asOf, int expected)
        {
            Assert.Equal(expected, new cParticipant().CalculateAgeInMonths(DateTime.Parse(birth), DateTime.Parse(asOf)));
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
            Assert.Same(second, part.CertificationAsOf(new DateTime(2026, 7, 1)));
            Assert.Same(second, part.CertificationAsOf(new DateTime(2026, 12, 31)));
            Assert.Null(part.CertificationAsOf(new DateTime(2027, 1, 1)));
        }
    }
}
