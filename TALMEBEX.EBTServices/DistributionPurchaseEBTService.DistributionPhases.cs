/*
 * Adds a private four-value phase enum, usable only inside DistributionPurchaseEBTService.
 */
namespace TALMEBEX.EBTServices
{
    using TALMEBEX.EBTServices.Interface.BusinessEntities.Internal;
    using TALMEBEX.EBTServices.Interface.Services;

    public partial class DistributionPurchaseEBTService : FoodBenefitsIssuanceBase, IDistributionPurchaseEBTService
    {
        #region Enums

        private enum DistributionPhases
        {
            /// <summary>
            /// Values default to 0 through 3 in order; reordering renumbers them.
            /// </summary>
            Phase1,
            Phase2,
            Phase3,
            Phase4,
        }

        #endregion Enums
    }
}
