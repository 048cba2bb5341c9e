namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    public class PurchaseInfo
    {
        public PurchaseInfo(IssuanceItem itemForPurchase, decimal newPurchases, decimal previousPurchases, decimal returnedFormula, decimal cardCorrectionQuantity, decimal totalReturnedFormula)
        {
            NewPurchases = newPurchases;
            PreviousPurchases = previousPurchases;
            ReturnedFormula = returnedFormula;
            CardCorrectionQuantity = cardCorrectionQuantity;
            TotalReturnedFormula = totalReturnedFormula;

            // The item copy is built from TotalDistributions, so every quantity field must be set
            // before this line.
            ItemForPurchase = new IssuanceItem(itemForPurchase, TotalDistributions);
        }

        public IssuanceItem ItemForPurchase { get; internal set; }

        /// <summary>
        /// Gross new purchases. Does not account for any returned formula. If there is no returned formula, then this is also the net new purchases.
        /// </summary>
        public decimal NewPurchases { get; internal set; }
        public decimal PreviousPurchases { get; internal set; }
        /// <summary>
        /// Returned formula units used applicable to the current distribution period. Used to calculate the net new purchases and subsequent distributions.
        /// </summary>
        public decimal ReturnedFormula { get; internal set; }
        /// <summary>
        /// Returned formula units acquired outside of the scope of current distributions. This is used to generate a future issuance.
        /// </summary>
        public decimal TotalReturnedFormula { get; internal set; }
        public decimal CardCorrectionQuantity { get; internal set; }

        /// <summary>
        /// Calculated: GrossPurchases - ReturnedFormula. Computed value of item's quantity on sales.
        /// </summary>
        public decimal TotalPurchases
        {
            // Subtracts the total returned formula, not the per-period ReturnedFormula used by
            // NetNewPurchases.
            get { return TotalGrossPurchases - TotalReturnedFormula; }
        }

        public decimal TotalGrossPurchases
        {
            get { return NewPurchases + PreviousPurchases; }
        }

        /// <summary>
        /// Purchases minus the returned formula.
        /// </summary>
        public decimal NetNewPurchases { get { return NewPurchases - ReturnedFormula; } }

        /// <summary>
        /// Calculated: total purchases. Computed value of item's quantity.
        /// </summary>
        public decimal TotalDistributions
        {
            get { return TotalPurchases; }
        }

        /// <summary>
        /// Represents the currently undistributed quantity
        /// </summary>
        public decimal UndistributedQuantity
        {
            get { return ItemForPurchase.Quantity; }
            set { ItemForPurchase.Quantity = value; }
        }

        /// <summary>
        /// Part of the undistributed quantity is held back for card correction; e.g. undistributed
        /// 10 with correction 4 leaves 6 for participants, and 3 with correction 4 leaves 0.
        /// </summary>
        public decimal UndistributedQuantityForParticipants
        {
            get
            {
                decimal value = 0;
                if (CardCorrectionQuantity > 0)
                {
                    value = UndistributedQuantity > CardCorrectionQuantity ? UndistributedQuantity - CardCorrectionQuantity : 0;
                }
                else
                {
                    value = UndistributedQuantity;
                }
                return value;
            }

            set
            {
                if (CardCorrectionQuantity > 0)
                {
                    // Only the change is applied, so the card-correction share stays reserved;
                    // e.g. from 6 down to 2 removes 4 from the undistributed total.
                    decimal cardCorrectionDistro = UndistributedQuantityForParticipants - value;
                    UndistributedQuantity -= cardCorrectionDistro;
                }
                else
                {
                    UndistributedQuantity = value;
                }
            }
        }

        public bool HasAnyPurchases
        {
            get { return TotalGrossPurchases > 0; }
        }

        public override string ToString()
        {
            string str = string.Empty;
            if (ItemForPurchase != null)
            {
                str += ItemForPurchase.CatSubCatDescription + " " + ItemForPurchase.Description + ": ";
            }
            str += string.Format("New Purchases: {0}, Net New Purchases: {1}, Previous Purchases: {2}, Returned Formula: {3}, Undistributed Quantity: {4}, Undistributed Quantity for Participants: {5}", NewPurchases, NetNewPurchases, PreviousPurchases, ReturnedFormula, UndistributedQuantity, UndistributedQuantityForParticipants);
            return str;
        }

    }
}
