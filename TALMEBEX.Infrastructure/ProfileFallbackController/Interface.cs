namespace TALMEBEX.ProfileFallbackController.Interface.Services
{
    public interface IProfileFallbackService
    {
        /// <summary>
        /// For a profile ending at maxAgeInMonths, the age range (age, base age) of the profile to
        /// fall back to: it covers base age through age. (-1, -1) means no fallback.
        /// </summary>
        (int, int) GetProfileFallback(byte maxAgeInMonths);
    }
}
