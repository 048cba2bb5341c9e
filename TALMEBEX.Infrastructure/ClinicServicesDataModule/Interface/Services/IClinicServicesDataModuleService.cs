/*
 * Contract for a service that keeps one benefit family loaded. GetBenefitFamily and the save and
 * clear methods return nothing, so callers read the current family, its dataset and its
 * appointment and food item lists back through the properties.
 */
using System;
using System.Collections.Generic;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;

namespace TALMEBEX.ClinicServicesDataModule.Interface.Services
{
    /// <summary>Holds the benefit family currently loaded, and loads and saves it.</summary>
    public interface IClinicServicesDataModuleService
    {
        cBenefitFamily BenefitFamily { get; }
        cBenefitFamilyDatasetEntity BenefitFamilyDatasetEntity { get; }
        /// <summary>
        /// Has no getter, so a dataset handed in here can't be read back through this property.
        /// </summary>
        cBenefitFamilyDatasetEntity NewBenefitFamilyDataSetEntity { set; }
        cIncomeFamily CurrentIncomeFamily { get; set; }
        ClientList<cAppointment> Appointments { get; }
        ClientList<cFIFoodItem> FIFoodItems { get; }
        ClientList<cSFIFoodItem> SFIFoodItems { get; }
        bool ShowingOverAgeAndDeceased { get; }
        bool LastSaveServiceMessage { get; }

        void GetBenefitFamily(Guid benefitFamilyId);
        void SaveBenefitFamily();
        void SaveBenefitFamilyForCardActivities();
        void ClearBenefitFamilyDataset();
        void AssignBFLevelDescription();
        /// <summary>
        /// The result maps a string key to dates, with a flag per date. canAddExtraMonth is handed
        /// to the implementation as it stands.
        /// </summary>
        Dictionary<string, Dictionary<DateTime, bool>> CreateParticipantRxs(bool canAddExtraMonth);
        cCertificationSnapshot GetCertificationSnapshotByFamilyMemberId(Guid familyMemberId, cCertification cert);
    }
}
