using System;
using TALMEBEX.LAClinicCountiesController.Interface.BusinessEntities;

namespace TALMEBEX.LAClinicCountiesController.Interface.BusinessEntities
{
    /// <summary>A clinic's numbers at the EBT processor: its local agency and its clinic number.</summary>
    public class cClinicList
    {
        public int FFClinicID { get; set; }
        public short FFLocalAgencyID { get; set; }
    }
}

namespace TALMEBEX.LAClinicCountiesController.Interface.Services
{
    public interface ILocalAgencyService
    {
        /// <summary>The clinic with that id, or null.</summary>
        cClinicList GetClinic(Guid clinicId);
    }
}
