using System.Collections.Generic;

namespace EDISDataDefinitions
{
    /// <summary>
    /// One benefit period as the card reader and the EBT processor exchange it. Dates are
    /// "yyyy/MM/dd" and IssueTime is "HHmm"; AvailableUnits holds one quantity per ItemCode
    /// (category and subcategory, e.g. "05012"): "2.50" online, hundredths such as "250" offline.
    /// </summary>
    public class BenefitsData
    {
        public BenefitsData()
        {
            ClearProperties();
        }

        public List<long> AllUniqueBenefitIDs { get; set; }
        public List<string> AvailableUnits { get; set; }
        public List<string> ItemCode { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string IssueDate { get; set; }
        public string IssueTime { get; set; }
        public string IssuingSiteID { get; set; }

        /// <summary>Blanks every string and empties every list.</summary>
        public void ClearProperties()
        {
            AllUniqueBenefitIDs = new List<long>();
            AvailableUnits = new List<string>();
            ItemCode = new List<string>();
            StartDate = string.Empty;
            EndDate = string.Empty;
            IssueDate = string.Empty;
            IssueTime = string.Empty;
            IssuingSiteID = string.Empty;
        }
    }
}
