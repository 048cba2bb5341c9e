using System;

namespace TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom
{
    /// <summary>Holds the text of an alert (the class Alert cannot declare a member of its own name).</summary>
    public class AlertTextBase
    {
        public string Alert { get; set; }
    }

    /// <summary>An alert raised about a participant: its title (the participant label), error number and text.</summary>
    public class Alert : AlertTextBase
    {
        public Alert(string title, string number, string alert)
        {
            Title = title;
            Number = number;
            base.Alert = alert;
        }

        public string Number { get; set; }
        public string Title { get; set; }
        public bool PartIsOverAgedorDeceased { get; set; }
    }

    /// <summary>The quantity of one food container in an issuance, with its catalog descriptions.</summary>
    public class FIFoodQty
    {
        public short CategoryNr { get; set; }
        public short SubCategoryNr { get; set; }
        public Guid ContainerID { get; set; }
        public string ContainerSizeDescription { get; set; }
        public string DecimalIssuanceCd { get; set; }
        public string Description { get; set; }
        public bool DirectShipInd { get; set; }
        public string FIDescription { get; set; }
        public Guid FoodCategoryID { get; set; }
        public Guid FoodInstrumentsID { get; set; }
        public bool FoodRuleAmtExceeded { get; set; }
        public decimal ItemQuantityDecimal { get; set; }
        public string OddEvenCode { get; set; }
        public FIFoodQty OptionalFood { get; set; }
        public string UOMCd { get; set; }
    }
}
