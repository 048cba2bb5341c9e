/*
 * Pairs an adjustment transaction with the calendar date its food was first used, and tallies the
 * food's quantity per PCon_ID in a dictionary supplied by the caller.
 */
using System;
using System.Collections.Generic;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Internal
{
    /// <summary>
    /// Internal implementation of FoodBenefitsIssuance.
    /// </summary>
    public partial class FoodBenefitsIssuanceBase
    {
        private System.Tuple<DateTime, cEBTAdjustmentTransaction> CreateAdjustmentTuple(cEBTAdjustmentFood food,
                                            cEBTAdjustmentTransaction adjust,
                                            Dictionary<Guid, decimal> foodCounter)
        {
            // Only the date part is kept, and FirstUseDtAsSaved must have a value or .Value throws
            // InvalidOperationException.
            var tup = new Tuple<DateTime, cEBTAdjustmentTransaction>(food.FirstUseDtAsSaved.Value.Date, adjust);

            // Counting happens only when both the ID and the quantity are present. The first time
            // an ID is seen it is added with its quantity, and later quantities are added to it,
            // so 2 then 3 for one ID give 5.
            if (food.PCon_ID.HasValue)  // paranoid check
                if (food.Quantity.HasValue)
                    if (foodCounter.ContainsKey(food.PCon_ID.Value))
                        foodCounter[food.PCon_ID.Value] += food.Quantity.Value;
                    else
                        foodCounter.Add(food.PCon_ID.Value, food.Quantity.Value);

            return tup;
        }

        private object logLock = new object();
    }
}
