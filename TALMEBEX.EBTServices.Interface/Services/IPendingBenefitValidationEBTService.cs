/*
 * Contract for validating pending issuances: IssuancesToValidate holds them, Validate returns a
 * BenefitValidationResult describing the outcome, and IsValidating reports a run in progress. The
 * benefit family dataset and card number are supplied through the two setters.
 */
using System.Collections.Generic;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;

namespace TALMEBEX.EBTServices.Interface.Services
{
    public interface IPendingBenefitValidationEBTService
    {
        void Reset();
        List<IssuanceToValidate> IssuancesToValidate { get; }
        BenefitValidationResult Validate();
        bool IsValidating { get; }
        void RefreshValidation();
        void SetBenefitFamilyDataSetEntity(TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.cBenefitFamilyDatasetEntity benefitFamilyEntity);
        void SetEBTCardNr(decimal cardNr);
    }
}
