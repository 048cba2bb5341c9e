/*
 * Holds an issuance period as a first and last date plus a site ID, with optional issue and
 * reissue details. Equality, hashing and both comparers look only at the two dates, so two periods
 * on different sites count as the same. Equals and GetHashCode use only the date parts. Ordering
 * compares the full DateTime values, by FirstDate and then LastDate.
 */
using System;
using System.Collections.Generic;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    [Serializable]
    public class IssuanceDates : IComparable<IssuanceDates>, IEqualityComparer<IssuanceDates>, IComparer<IssuanceDates>
    {
        public string IssuanceSiteID { get; set; } = "";

        public IssuanceDates(IssuanceDates dates)
        {
            FirstDate = dates.FirstDate;
            LastDate = dates.LastDate;
            IssuanceSiteID = dates.IssuanceSiteID;
        }

        public IssuanceDates(DateTime firstDate, DateTime lastDate, string issuanceSiteID = "", DateTime? issueDt = null)
        {
            FirstDate = firstDate;
            LastDate = lastDate;
            IssuanceSiteID = issuanceSiteID;
            // When no issue date is given, IssueDt keeps DateTime's default value.
            if (issueDt.HasValue)
            {
                IssueDt = issueDt.Value;
            }
        }

        /// <summary>
        /// Builds a one-month period. A start day past the 28th is moved back to the 28th, so 31
        /// Jan gives 28 Jan to 27 Feb, while 15 Mar gives 15 Mar to 14 Apr.
        /// </summary>
        public IssuanceDates(DateTime firstDate, string issuanceSiteID = "")
        {
            if (firstDate.Day > 28)
            {
                firstDate = new DateTime(firstDate.Year, firstDate.Month, 28);
            }

            DateTime lastDate = firstDate.AddMonths(1).AddDays(-1);

            FirstDate = firstDate;
            LastDate = lastDate;
            IssuanceSiteID = issuanceSiteID;
        }

        public IssuanceDates() { }

        public DateTime FirstDate { get; set; }
        public DateTime LastDate { get; set; }
        /// <summary>
        /// This does not have to be set.
        /// </summary>
        public DateTime IssueDt { get; set; }
        public DateTime Date { get; set; }
        public bool IsReissued { get; set; }

        public override bool Equals(object obj)
        {
            bool isEqual = false;
            if (obj is IssuanceDates)
            {
                IssuanceDates datesToMatch = (IssuanceDates)obj;
                // Time of day is ignored, so two periods starting on the same day at different
                // times are equal.
                isEqual = datesToMatch.FirstDate.Date == FirstDate.Date && datesToMatch.LastDate.Date == LastDate.Date;
            }
            return isEqual;
        }

        public override int GetHashCode()
        {
            // Hashes the date parts only, as Equals compares them.
            return (unchecked(17 * 23) + FirstDate.Date.GetHashCode()) * 23 + LastDate.Date.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0:M/d/y} to {1:M/d/y}", FirstDate, LastDate);
        }

        int IComparable<IssuanceDates>.CompareTo(IssuanceDates other)
        {
            // Ordering uses the full DateTime including time of day, whereas Equals uses only the
            // date part.
            int value = FirstDate.CompareTo(other.FirstDate);
            if (value == 0)
            {
                value = LastDate.CompareTo(other.LastDate);
            }
            return value;
        }

        bool IEqualityComparer<IssuanceDates>.Equals(IssuanceDates x, IssuanceDates y)
        {
            return x.Equals(y);
        }

        int IEqualityComparer<IssuanceDates>.GetHashCode(IssuanceDates obj)
        {
            return obj.GetHashCode();
        }

        int IComparer<IssuanceDates>.Compare(IssuanceDates x, IssuanceDates y)
        {
            int value = x.FirstDate.CompareTo(y.FirstDate);
            if (value == 0)
            {
                value = x.LastDate.CompareTo(y.LastDate);
            }
            return value;
        }
    }
}
