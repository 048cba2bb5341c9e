/*
 * Looks up the age pair for a profile's maximum age in months in the ProfileFallbacks reference
 * data, loading the rows on the first call and keeping them for the life of the service instance.
 */
using System.Collections.Generic;
using TALMEBEX.Infrastructure;
using TALMEBEX.ProfileFallbackController.Interface.Services;

namespace TALMEBEX.ProfileFallbackController
{
    /// <summary>A row of Data/ProfileFallbacks.xml: profiles ending at MaxAgeMoNr fall back to ages BaseAgeMoNr through AgeMoNr.</summary>
    public class ProfileFallbackRow
    {
        public byte MaxAgeMoNr { get; set; }
        public int AgeMoNr { get; set; }
        public int BaseAgeMoNr { get; set; }
    }

    public class ProfileFallbackService : IProfileFallbackService
    {
        private List<ProfileFallbackRow> _fallbacks;

        public (int, int) GetProfileFallback(byte maxAgeInMonths)
        {
            if (_fallbacks == null)
            {
                _fallbacks = ReferenceData.Load<ProfileFallbackRow>("ProfileFallbacks");
            }
            ProfileFallbackRow fallback = _fallbacks.Find(row => row.MaxAgeMoNr == maxAgeInMonths);
            // Find returns the first matching row, so later duplicates are ignored; the pair is
            // (AgeMoNr, BaseAgeMoNr) in that order, and an age with no row gives (-1, -1).
            return fallback != null ? (fallback.AgeMoNr, fallback.BaseAgeMoNr) : (-1, -1);
        }
    }
}
