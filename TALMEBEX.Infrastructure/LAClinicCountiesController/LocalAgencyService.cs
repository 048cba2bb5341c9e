/*
 * Finds a clinic's processor numbers by clinic id, reading the Clinics reference file on the first
 * call and searching the cached rows after that.
 */
using System;
using System.Collections.Generic;
using TALMEBEX.Infrastructure;
using TALMEBEX.LAClinicCountiesController.Interface.BusinessEntities;
using TALMEBEX.LAClinicCountiesController.Interface.Services;

namespace TALMEBEX.LAClinicCountiesController
{
    /// <summary>A clinic as stored in Data/Clinics.xml, keyed by its id.</summary>
    public class ClinicRow : cClinicList
    {
        public Guid ID { get; set; }
    }

    public class LocalAgencyService : ILocalAgencyService
    {
        private List<ClinicRow> _clinics;

        public cClinicList GetClinic(Guid clinicId)
        {
            if (_clinics == null)
            {
                _clinics = ReferenceData.Load<ClinicRow>("Clinics");
            }
            // Returns the first row with that id, so a duplicated id resolves to the earlier row.
            // An unknown id gives null.
            return _clinics.Find(clinic => clinic.ID == clinicId);
        }
    }
}
