namespace TALMEBEX.ClinicServicesDataModule.Interface.Enumerations
{
    /// <summary>
    /// Share of a full food package. Three sets of names are in use for the same values: 1 is a
    /// third of the package, 2 two thirds, 3 the full package; 4 is a proration overridden to a
    /// full package.
    /// </summary>
    public enum PackageAmount : byte
    {
        NotSet = 0,
        Partial1 = 1,
        ONE = 1,
        Partial = 1,
        Partial2 = 2,
        TWO = 2,
        Additional = 2,
        Full = 3,
        Overridden = 4
    }

    /// <summary>Why an issuance is prorated; Date1Not28Or31 (the default) means a normal month.</summary>
    public enum ProrationReason
    {
        Date1Not28Or31,
        AgeCriteria,
        BirthCriteria,
        CertExpiration,
        CertTermination,
        FamilyMemberChanged,
        FamilyNewMember,
        LessThanAMonth,
        ONLYRESTR,
        RetrievalWithinIssuanceCycle,
        VOC,
        VoucherSpansIssuanceCycle
    }
}
