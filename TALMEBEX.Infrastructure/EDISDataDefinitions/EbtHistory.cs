/*
 * Plain data holders for a card's EBT history. An account summary lists issuances and adjustments,
 * and each issuance lists its cards, issuance periods and issued foods. Card transactions and
 * adjustments give quantities keyed by food id. FoodIssuancePersonHistory_AR gathers a
 * participant's PersonPurchaseItem entries, each with its BenefitPurchasedFood lines.
 * IssuanceFood, PersonPurchaseItem and BenefitPurchasedFood fix their values in the constructor,
 * while the other classes expose settable properties.
 */
using System;
using System.Collections.Generic;

namespace TALMEBEX.EDISDataDefinitions
{
    /// <summary>What the EBT processor holds for one account: its issuances and adjustments.</summary>
    public class EbtAccountIssuanceSummary
    {
        public long ID { get; set; }
        /// <summary>
        /// These lists start null, so whoever builds the summary must assign them before readers
        /// enumerate them.
        /// </summary>
        public List<EbtIssuance> EBTIssuanceList { get; set; }
        public List<EbtAdjustment> EBTAdjustments { get; set; }
    }

    public class EbtIssuance
    {
        public string ADMINISTRATIVE_AREA_NAME { get; set; }
        public string DELIVERY_FULFIL_LOCATION_NAME { get; set; }
        public string EbtCardNumber { get; set; }
        /// <summary>
        /// Like the other lists of an issuance, this starts null until assigned.
        /// </summary>
        public List<EbtCard> EBTCard { get; set; }
        public List<EbtUniqueIssuance> EBTUniquelIssuances { get; set; }
        public List<EbtIssuedFood> EBTIssuedFoods { get; set; }
    }

    public class EbtCard
    {
        public string EBTAccountNumber { get; set; }
    }

    public class EbtUniqueIssuance
    {
        /// <summary>
        /// The start is nullable but the end is a plain DateTime, which reads DateTime.MinValue
        /// when never set.
        /// </summary>
        public DateTime? UniqueIssuanceStartDate { get; set; }
        public DateTime IssuanceEndDate { get; set; }
    }

    public class EbtIssuedFood
    {
        /// <summary>
        /// Each value here may be null except DecimalUnitsIssued, which reads 0 when unset.
        /// IssuanceFood takes all four as non-null values.
        /// </summary>
        public int? MdmFoodID { get; set; }
        public decimal? IssuedDollarValue { get; set; }
        public decimal? UnitsIssued { get; set; }
        public decimal DecimalUnitsIssued { get; set; }
    }

    /// <summary>A manual change to an account; EBTAdjustedFoods maps a food id to its quantity.</summary>
    public class EbtAdjustment
    {
        public DateTime AdjustmentDate { get; set; }
        public string CardNumber { get; set; }
        /// <summary>
        /// Null until assigned. Keys are food ids, so each food appears at most once per
        /// adjustment.
        /// </summary>
        public Dictionary<int, decimal> EBTAdjustedFoods { get; set; }
    }

    /// <summary>One transaction on a card: the balance it left and the quantity of each food id.</summary>
    public class EbtCardHistoryTransaction
    {
        public DateTime TransactionDateTime { get; set; }
        public decimal NewBalance { get; set; }
        public string TransactionUniqueId { get; set; }
        public Dictionary<int, decimal> EBTFoods { get; set; }
    }

    /// <summary>A participant's issuance and purchase history; FoodIssuancePersonHistory adds the issuances.</summary>
    public class FoodIssuancePersonHistory_AR
    {
        /// <summary>
        /// CountyId stays settable after construction, while the participant id and card number are
        /// fixed.
        /// </summary>
        public FoodIssuancePersonHistory_AR(int countyId, int participantId, string ebtCardNumber)
        {
            CountyId = countyId;
            ParticipantId = participantId;
            EbtCardNumber = ebtCardNumber;
        }

        public int CountyId { get; set; }
        public int ParticipantId { get; }
        public string EbtCardNumber { get; }
        /// <summary>
        /// Starts as an empty list, so purchases can be added without a null check.
        /// </summary>
        public List<PersonPurchaseItem> PurchaseItemsList { get; set; } = new List<PersonPurchaseItem>();
    }

    public class IssuanceFood
    {
        public IssuanceFood(int mdmFoodId, decimal issuedDollarValue, decimal unitsIssued, decimal decimalUnitsIssued)
        {
            MdmFoodId = mdmFoodId;
            IssuedDollarValue = issuedDollarValue;
            UnitsIssued = unitsIssued;
            DecimalUnitsIssued = decimalUnitsIssued;
        }

        public int MdmFoodId { get; }
        public decimal IssuedDollarValue { get; }
        public decimal UnitsIssued { get; }
        public decimal DecimalUnitsIssued { get; }
    }

    public enum PurchaseItem
    {
        NormalPurchase
    }

    /// <summary>A purchase on a card, tied to the issuance it drew from.</summary>
    public class PersonPurchaseItem
    {
        /// <summary>
        /// The foods list is stored by reference, not copied, so later changes to the caller's list
        /// show through Foods. issuanceId is kept as an object without conversion.
        /// </summary>
        public PersonPurchaseItem(int countyId, object issuanceId, PurchaseItem purchaseType, string transactionUniqueId, DateTime purchaseDate, List<BenefitPurchasedFood> foods)
        {
            CountyId = countyId;
            IssuanceId = issuanceId;
            PurchaseType = purchaseType;
            TransactionUniqueId = transactionUniqueId;
            PurchaseDate = purchaseDate;
            Foods = foods;
        }

        public int CountyId { get; }
        public object IssuanceId { get; }
        public PurchaseItem PurchaseType { get; }
        public string TransactionUniqueId { get; }
        public DateTime PurchaseDate { get; }
        public List<BenefitPurchasedFood> Foods { get; }
    }

    public class BenefitPurchasedFood
    {
        public BenefitPurchasedFood(int foodId, decimal quantity)
        {
            FoodId = foodId;
            Quantity = quantity;
        }

        public int FoodId { get; }
        public decimal Quantity { get; }
    }
}
