// Not a stand-in: the product's own history record (TALMEBEX.EDISDataDefinitions). It sits here, beside the EBT
// processor stand-in, because its lists hold 001's IssuanceDates and IssuanceItem, and 003 cannot reference 001.
using System.Collections.Generic;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;

namespace TALMEBEX.EDISDataDefinitions
{
    /// <summary>A participant's history with the issuance dates and issued items.</summary>
    public class FoodIssuancePersonHistory : FoodIssuancePersonHistory_AR
    {
        public FoodIssuancePersonHistory(int countyId, int participantId, string ebtCardNumber)
            : base(countyId, participantId, ebtCardNumber)
        {
        }

        public List<IssuanceDates> IssuanceDatesList { get; set; } = new List<IssuanceDates>();
        public List<IssuanceItem> IssuedItemsList { get; set; } = new List<IssuanceItem>();
    }
}
