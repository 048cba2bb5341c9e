using System;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.FoodRuleController.Interface.BusinessEntities;
using TALMEBEX.FoodRuleController.Interface.Services;
using TALMEBEX.ProfileFallbackController.Interface.Services;
using Xunit;

namespace TALMEBEX.EBTServices.Tests
{
    /// <summary>The food rule catalogue's rules that the issuance rests on, through the services the shell registers.</summary>
    public class FoodRuleControllerTests
    {
        private static Guid Profile(int number)
        {
            return new Guid("00000000-0000-0000-0001-" + number.ToString("000000000000"));
        }

        /// <summary>
        /// The profile for a participant type, breastfeeding level and age in months (0 for none):
        /// both ends of each age range hold; women are looked up without an age and children with
        /// an empty level, as FoodBenefitsIssuanceBase does.
        /// </summary>
        [Theory]
        [InlineData("I", "NONE", 3, 1)]
        [InlineData("I", "NONE", 4, 2)]
        [InlineData("I", "PART", 4, 8)]
        [InlineData("I", "NONE", 12, 0)]
        [InlineData("C", "", 12, 4)]
        [InlineData("N", "NOBF", null, 6)]
        public void TheProfileIsChosenByTypeLevelAndAge(string type, string bfLevel, int? age, int expected)
        {
            IFoodRuleService rules = ShellRun.Start().Services.Get<IFoodRuleService>();

            cPProfileReadOnly profile = rules.GetParticipantProfile(type, bfLevel, false, false, (byte?)age);

            Assert.Equal(expected == 0 ? (Guid?)null : Profile(expected), profile?.ID);
        }

        /// <summary>
        /// A profile ending at 11 months falls back to the profile covering its base age through
        /// age (4 through 5 months); others have none, (-1, -1), which the caller casts to 255 and
        /// which then finds no profile.
        /// </summary>
        [Fact]
        public void AnOlderInfantProfileFallsBackToTheYoungerOne()
        {
            WorkItem root = ShellRun.Start();
            IProfileFallbackService fallbacks = root.Services.Get<IProfileFallbackService>();
            IFoodRuleService rules = root.Services.Get<IFoodRuleService>();

            (int age, int baseAge) = fallbacks.GetProfileFallback(11);
            Assert.Equal((5, 4), (age, baseAge));
            Assert.Equal((-1, -1), fallbacks.GetProfileFallback(3));
            Assert.Equal(Profile(2), rules.GetParticipantProfile("I", "NONE", true, false, (byte)age, (byte)baseAge)?.ID);
            Assert.Equal(Profile(8), rules.GetParticipantProfile("I", "PART", true, false, (byte)age, (byte)baseAge)?.ID);
            Assert.Null(rules.GetParticipantProfile("I", "NONE", true, false, unchecked((byte)-1), unchecked((byte)-1)));
        }

        /// <summary>A profile's food rules are those in force on the date, both ends of a rule's dates included.</summary>
        [Fact]
        public void TheFoodRulesAreThoseInForceOnTheDate()
        {
            IFoodRuleService rules = ShellRun.Start().Services.Get<IFoodRuleService>();

            Func<DateTime, string> namesOn = date => string.Join(", ", rules.GetFoodRulesForProfile(Profile(4), date).Select(rule => rule.Name + " " + rule.MaxConstraintNr));

            Assert.Equal("", namesOn(new DateTime(1989, 12, 31)));
            Assert.Equal("Milk 768", namesOn(new DateTime(1990, 1, 1)));
            Assert.Equal("Milk 768", namesOn(new DateTime(1999, 12, 31)));
            Assert.Equal("Milk 512, Eggs 1, Breakfast cereal 36, Fruits and vegetables 26", namesOn(new DateTime(2000, 1, 1)));
            Assert.Equal("Milk 512, Eggs 1, Breakfast cereal 36, Fruits and vegetables 26", namesOn(DateTime.Now));
        }
    }
}
