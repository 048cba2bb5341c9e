/*
 * Enumerations shared by the EBT service interfaces: CardEBTWriteStep for the stage of a card
 * write, BenefitValidationResult as the value IPendingBenefitValidationEBTService.Validate
 * returns, and CardAccess for reading benefits, writing benefits or writing a void.
 */
namespace TALMEBEX.EBTServices.Interface.Services
{
    public enum CardEBTWriteStep
    {
        cepWritingBenefits,
        cepVoidingBenefits
    }

    public enum BenefitValidationResult
    {
        Validated,
        ValidatedStructureFixed,
        ValidatedBenefitsFixed,
        NotValidatedStructureSave,
        NotValidatedBenefitsSave,
        NotValidated,
        PreviouslyNotValidated,
        NothingToValidate,
        FailureNotHandled,
        OfflineFailureNotHandled,
        InCorrectState,
        NoChange,
        Rollback,
        RollbackFailFurther
    }

    public enum CardAccess
    {
        caReadBenefits,
        caWriteBenefits,
        caWriteVoid
    }
}
