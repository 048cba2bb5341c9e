
/*
 * Wraps an IssuanceItem for a balance-to-issue view. The constructor turns the supplied decimal
 * quantities into display strings once, through the item's ConvertQuantity. Those string fields
 * are a snapshot and are never refreshed. The quantity to be issued, by contrast, is read from and
 * written straight to the wrapped item's NewQuantity, so edits made here show on BaseItem and on
 * anything else holding the same item. Rounding of that quantity is left to
 * FoodBundleDetail.RoundForIssuanceCode, using the item's issuance code.
 */
namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    /// <summary>
    /// Created with the intent of hiding data and locking down poor calculations to keep the change minimal.
    /// </summary>
    public class EUBalanceToIssueItem
    {
        private IssuanceItem _realItem;

        private string _UOM;
        private string _returnedFormulaQuantity;
        private string _cardCorrectionQuantity;
        private string _cbcQuantity;
        private string _b2iQuantity;
        private string _purchasedQuantity;
        private string _currentBalance;
        private string _foodPackageQuantity;
        private string _undistributedQuantity;
        private bool _directShip;

        public EUBalanceToIssueItem(IssuanceItem item, string uom, decimal purchaseQuantity, decimal currentBalance, decimal formulaQuantity, decimal cardCorrectionQuantityTotal, decimal cardCorrectionQuantityMAN, decimal cardCorrectionQuantityB2I, decimal foodPackageQuantity, decimal undistributedQuantity)
        {
            _realItem = item;
            // uom must not be null, since it is trimmed and upper-cased without a check.
            _UOM = uom.Trim().ToUpper();
            // A zero quantity becomes an empty string so the column shows blank; the same rule
            // applies to the purchased, card-correction and undistributed quantities.
            _returnedFormulaQuantity = formulaQuantity == 0 ? "" : item.ConvertQuantity(formulaQuantity);
            // Shown as total/MAN/B2I, each part converted separately. It is blank only when all
            // three are zero, so 2 total, 0 MAN and 2 B2I still shows all three parts, the zero
            // included.
            _cardCorrectionQuantity = cardCorrectionQuantityB2I == 0 && cardCorrectionQuantityMAN == 0 && cardCorrectionQuantityTotal == 0 ? "" : item.ConvertQuantity(cardCorrectionQuantityTotal) + "/" + item.ConvertQuantity(cardCorrectionQuantityMAN) + "/" + item.ConvertQuantity(cardCorrectionQuantityB2I);
            _purchasedQuantity = purchaseQuantity == 0 ? "" : item.ConvertQuantity(purchaseQuantity);
            // Unlike the other quantities, a zero balance is shown as "0" rather than blank.
            _currentBalance = currentBalance == 0 ? "0" : item.ConvertQuantity(currentBalance);
            _cbcQuantity = cardCorrectionQuantityMAN == 0 ? "" : item.ConvertQuantity(cardCorrectionQuantityMAN);
            _b2iQuantity = cardCorrectionQuantityB2I == 0 ? "" : item.ConvertQuantity(cardCorrectionQuantityB2I);
            // The food package quantity is always converted, even when it is zero.
            _foodPackageQuantity = item.ConvertQuantity(foodPackageQuantity);
            _undistributedQuantity = undistributedQuantity == 0 ? "" : item.ConvertQuantity(undistributedQuantity);
            _directShip = item.DirectShipInd;
        }

        /// <summary>
        /// These four flags are plain settable values; nothing in this class sets or derives them.
        /// </summary>
        public bool HasAllBeenRemoved { get; set; }

        public bool FoundOnCard { get; set; }

        public bool HasCardCorrection { get; set; }

        public bool HasPurchase { get; set; }

        public IssuanceItem BaseItem { get { return _realItem; } }

        public string FoodDescription { get { return _realItem.CatSubCatDescription + " " + _realItem.Description; } }
        public string FoodDescriptionShort { get { return _realItem.CatSubCatDescription; } }

        public string UOM { get { return _UOM; } }

        public string FoodPackageQuantity { get { return _foodPackageQuantity; } }

        public string ReturnedFormulaQuantity { get { return _returnedFormulaQuantity; } }

        public string CardCorrectionQuantity { get { return _cardCorrectionQuantity; } }

        public string CBCQuantity { get { return _cbcQuantity; } }

        public string B2IQuantity { get { return _b2iQuantity; } }

        public bool DirectShip { get { return _directShip; } }

        public string PurchasedQuantity { get { return _purchasedQuantity; } }

        public string UndistributedQuantity { get { return _undistributedQuantity; } }

        /// <summary>
        /// Text representation of the current balance. Bad, but rapidM needs to be converted over anyway.
        /// </summary>
        public string CurrentBalance { get { return _currentBalance; } }

        public decimal QuantityToBeIssued
        {
            get { return _realItem.NewQuantity; }
            set { _realItem.NewQuantity = value; }
        }

        public string QuantityToBeIssuedText
        {
            // Hack for rapidM
            // zero is shown so the user knows this is requested food
            // nulls are shown so formula shows as allowable
            get
            {
                // Zero is returned as the literal "0" instead of going through ConvertQuantity.
                if (_realItem.NewQuantity == 0)
                {
                    return "0";
                }
                return _realItem.ConvertQuantity(_realItem.NewQuantity);
            }
            set
            {
                decimal quantity;
                // Text that does not parse leaves NewQuantity unchanged and raises no error;
                // parsing follows the current culture.
                if (decimal.TryParse(value, out quantity))
                {
                    _realItem.NewQuantity = quantity;
                }
            }
        }

        /// <summary>
        /// Checks to see if the quantity to be issued has changed from its original value
        /// </summary>
        public bool HasQuantityToBeIssuedChanged
        {
            get
            {
                // Compares the item's original Quantity with the edited NewQuantity.
                return _realItem.Quantity != _realItem.NewQuantity;
            }
        }

        public void RevertQuantityToOriginal()
        {
            _realItem.ResetNewQuantity();
        }

        public string IssuanceCode
        {
            get
            {
                return _realItem.IssuanceCode;
            }
        }

        public decimal RoundedQuantityToBeIssued
        {
            get
            {
                // Rounds down by issuance code: with QRTR, 3.6 becomes 3.5; with WHOL, 2.9 becomes
                // 2.
                return FoodBundleDetail.RoundForIssuanceCode(QuantityToBeIssued, _realItem.IssuanceCode);
            }
        }
    }
}
