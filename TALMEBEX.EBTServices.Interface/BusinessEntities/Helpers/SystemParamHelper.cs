/*
 * Loads every system parameter once at construction into a dictionary keyed by lowercased name.
 * Each value is converted by its type code into a trimmed string, a decimal, an int or a min/max
 * pair. The public properties read named parameters through private getters that also lowercase
 * the requested name, so lookups ignore the case of the name. A missing parameter, or one stored
 * as another type, yields false, 0 or an empty string rather than an error. The values are a
 * snapshot: later changes in the service are not seen by this instance.
 */
using System;
using System.Collections.Generic;
using TALMEBEX.SystemParameterController.Interface.Services;
using TALMEBEX.SystemParameterController.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.WICExtensions;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Helpers
{
    public class SystemParamHelper
    {
        /// <summary>
        /// Holds trimmed strings, boxed ints or decimals, or SysParamPair values; null values are
        /// never stored.
        /// </summary>
        private Dictionary<string, object> _sysParams = new Dictionary<string, object>();

        public SystemParamHelper(ISystemParameterService sysParamService)
        {
            foreach (cSystemParameter param in sysParamService.GetSystemParameters())
            {
                string paramName = param.Name.ToLower();
                object paramValue = null;
                // The type code is trimmed and uppercased, so " int " matches INT; any other code
                // leaves paramValue null and the parameter is skipped.
                switch (param.ParameterTypeCd.Trim().ToUpper())
                {
                    case "CHAR":
                        paramValue = param.CharacterValue;
                        if (paramValue != null)
                        {
                            paramValue = paramValue.ToString().Trim();
                        }
                        break;
                    case "DEC":
                        paramValue = param.DecimalValue;
                        break;
                    case "INT":
                        paramValue = param.IntegerValue;
                        break;
                    // Added to support pairMin/pairMax in system parameters.
                    case "DECP":
                    // A pair is a struct and never null, so it is always stored, even when both
                    // bounds are null.
                    case "INTP": 
                        paramValue = new SysParamPair(param.PairMin, param.PairMax);
                        break;
                }

                if (paramValue != null)
                {
                    // Add throws if two parameters share a name once lowercased, for example
                    // "FI.X" and "fi.x", which makes the constructor fail.
                    _sysParams.Add(paramName, paramValue);
                }
            }
        }

        /// <summary>
        /// Holds optional bounds read from PairMin and PairMax, whatever the parameter's type code
        /// was.
        /// </summary>
        public struct SysParamPair
        {
            public decimal? pairMin;
            public decimal? pairMax;

            public SysParamPair(decimal? min, decimal? max)
            {
                pairMin = min;
                pairMax = max;
            }

            /// <summary>
            /// Convert.ToInt32 rounds half to even, so 2.5 gives 2 and 3.5 gives 4, and a value
            /// outside the int range throws OverflowException.
            /// </summary>
            public int? pairMinInt
            {
                get
                {
                    return pairMin == null ? (int?)null : Convert.ToInt32(pairMin.Value);
                }
            }

            public int? pairMaxInt
            {
                get
                {
                    return pairMax == null ? (int?)null : Convert.ToInt32(pairMax.Value);
                }
            }
        }


        // used to compare the system parameter to a given value.
        private Boolean CompareParam(string paramName, object paramValue)
        {
            Boolean rv = false;
            string key = paramName.ToLower();
            if (_sysParams.ContainsKey(key))
            {
                // Strings go through the IsEqual extension; other values use the stored object's
                // own Equals, which is type-specific, so a boxed int 5 does not equal 5m.
                if (paramValue is string)
                {
                    rv = _sysParams[key].ToString().IsEqual((string)paramValue);
                }
                else
                {
                    rv = _sysParams[key].Equals(paramValue);
                }
            }
            return rv;
        }

        // returns the value of the system parameter for the given key if it exists.
        private int GetParamInt(string paramName)
        {
            int rv = 0;
            string key = paramName.ToLower();
            if (_sysParams.ContainsKey(key))
            {
                object value = _sysParams[key];
                // The is test matches a boxed int, so a parameter stored as decimal, string or
                // pair returns 0, just like a missing one.
                if (value != null && value is int?)
                {
                    rv = Convert.ToInt32(_sysParams[key]);
                }
            }
            return rv;
        }

        private string GetParamStr(string paramName)
        {
            string rv = string.Empty;
            string key = paramName.ToLower();
            if (_sysParams.ContainsKey(key))
            {
                object value = _sysParams[key];
                // A missing key or a non-string value such as a pair returns the empty string.
                if (value != null && value is string)
                {
                    rv = _sysParams[key].ToString();
                }
            }
            return rv;
        }

        private Decimal GetParamDec(string paramName)
        {
            Decimal rv = new decimal();
            string key = paramName.ToLower();
            if (_sysParams.ContainsKey(key))
            {
                object value = _sysParams[key];
                // Only a boxed decimal passes; an INT parameter read here returns 0 rather than
                // being converted.
                if (value != null && value is decimal?)
                {
                    rv = Convert.ToDecimal(_sysParams[key]);
                }
            }
            return rv;
        }

        private Boolean GetParamBool(string paramName)
        {
            // True only when the stored string matches "YES" through IsEqual; a missing parameter
            // gives false.
            return CompareParam(paramName, "YES");
        }

        /// <summary>
        /// Both proration flags read the same parameter and are false when it is missing or holds
        /// any other value.
        /// </summary>
        public Boolean IsReIssueProrationCurrent { get { return CompareParam("Food.ReissueProration", "CURRENT"); } }

        public Boolean IsReIssueProrationOriginal { get { return CompareParam("Food.ReissueProration", "ORIGINAL"); } }

       
        public Boolean FIProrateAllowed { get { return GetParamBool("FI.ProrateAllowed"); } }

        public Boolean FIProrateOverride { get { return GetParamBool("FI.ProrateOverride"); } }

        public Boolean FIProrateTransfers { get { return GetParamBool("FI.ProrateTransfers"); } }

        public Boolean CanDirectShip { get { return GetParamBool("System.DirectShipFoodItems"); } }

        public Boolean IsRollingIssuanceCycle { get { return CompareParam("FI.FoodIssuanceCycle", "ROLLING"); } }

        public Boolean IsCalendarIssuanceCycle { get { return CompareParam("FI.FoodIssuanceCycle", "CALENDAR"); } }

        /// <summary>
        /// Both delivery-mode flags read EBT.EBTDeliveryMethod, so if it is absent, both are false.
        /// </summary>
        public Boolean IsDeliveryModeOnline { get { return CompareParam("EBT.EBTDeliveryMethod", "Online"); } }

        public Boolean IsDeliveryModeOffline { get { return CompareParam("EBT.EBTDeliveryMethod", "Smart Card"); } }

        public String EBTDeliveryHost { get { return GetParamStr("EBT.EBTDeliveryHost"); } }

        public Boolean IsDeliveryHostXerox { get { return CompareParam("EBT.EBTDeliveryHost", "XEROX"); } }

        /// <summary>
        /// Each int property returns 0 when its parameter is missing or was not stored with type
        /// INT.
        /// </summary>
        public int NumberofDaysBeforeArchivingEBTData { get { return GetParamInt("ClinicServices.NumberofDaysBeforeArchivingEBTData"); } }

        public int FIMaxPrecertMonthsReceive { get { return GetParamInt("FI.MaxPrecertMonthsReceive"); } }

        public int ProvisionalCertificationNoProofofAddrMaxMonths { get { return GetParamInt("ClinicServices.ProvisionalCertificationNoProofAddrMaxMonths"); } }

        public int ProvisionalCertificationNoProofAdjEligMaxMonths { get { return GetParamInt("ClinicServices.ProvisionalCertificationNoProofAdjEligMaxMonths"); } }

        public int ProvisionalCertificationNoProofIDMaxMonths { get { return GetParamInt("ClinicServices.ProvisionalCertificationNoProofIDMaxMonths"); } }

        public int ProvisionalCertificationNoProofIncomeMaxMonths { get { return GetParamInt("ClinicServices.ProvisionalCertificationNoProofIncomeMaxMonths"); } }

        public int IncomeMaxDays { get { return GetParamInt("ClinicServices.Certify.ProofsMaxDays"); } }

        public int ReplaceBenefitWaitPeriod { get { return GetParamInt("EBT.ReplaceBenefitsWaitPeriod"); } }

        /// <summary>
        /// Returns 0 when the parameter is missing or was not stored with type DEC.
        /// </summary>
        public decimal InfantExtraOuncesFormulaPartBF { get { return GetParamDec("Food.InfantExtraOuncesFormulaPartBF"); } }

        public decimal InfantExtraOuncesFormulaNoBF { get { return GetParamDec("Food.InfantExtraOuncesFormulaNoBF"); } }

        public String HeadofHouseholdLabelToUse { get { return GetParamStr("ClinicServices.HeadofHouseholdLabelToUse"); } }

        /// <summary>
        /// A missing parameter yields the empty string, so ToUpper is never called on null.
        /// </summary>
        public string StateAbbrev { get { return GetParamStr("System.StateAbbrev").ToUpper(); } }

    }
}
