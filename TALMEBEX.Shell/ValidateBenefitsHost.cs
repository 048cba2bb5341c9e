using System;
using Microsoft.Practices.CompositeUI.EventBroker;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.Infrastructure.Interface;

namespace TALMEBEX.Shell
{
    /// <summary>Does the host screen's part of validation: publishes OnValidateBenefits for a family and card and gives back the result.</summary>
    public class ValidateBenefitsHost
    {
        [EventPublication("OnValidateBenefits", PublicationScope.Global)]
        public event EventHandler<EventArgs<cBenefitFamilyDatasetEntity, decimal, string>> ValidateBenefits;

        public string Validate(cBenefitFamilyDatasetEntity family, decimal cardNr)
        {
            EventArgs<cBenefitFamilyDatasetEntity, decimal, string> args = new EventArgs<cBenefitFamilyDatasetEntity, decimal, string>(family, cardNr, null);
            ValidateBenefits(this, args);
            return args.Third;
        }
    }
}
