/*
 * Holds the string constants used as event topic names for card reading, card writing and
 * issuance, adding them to the inherited infrastructure set so one class exposes both. A topic is
 * matched by its string value, not its field name.
 */
using InfrastructureEventTopicNames = TALMEBEX.Infrastructure.Interface.Constants.EventTopicNames;

namespace TALMEBEX.EBTServices.Interface.Constants
{
    public class EventTopicNames : InfrastructureEventTopicNames
    {
        public const string ReadBenefitsFromCard = "ReadBenefitsFromCard";
        public const string WriteBenefitsToCard = "WriteBenefitsToCard";
        public const string CardReaderTransactionSuccess = "CardReaderTransactionSuccess";
        public const string GetCardReadBenefitList = "GetCardReadBenefitList";
        public const string OnlineCardTransactionResult = "OnlineCardTransactionResult";
        public const string GetCardStatus = "GetCardStatus";
        /// <summary>
        /// nameof yields the field's own identifier, so this value is exactly "CompareItemsPopUp"
        /// and follows any rename of the field.
        /// </summary>
        public const string CompareItemsPopUp = nameof(CompareItemsPopUp);
        public const string CompareItemsResponse = nameof(CompareItemsResponse);

        #region MOC events
        public const string BeforeReadFromCardOnline = nameof(BeforeReadFromCardOnline);
        public const string BeforeReadFromCardOffline = nameof(BeforeReadFromCardOffline);
        public const string AfterReadFromCardOnline = nameof(AfterReadFromCardOnline);
        public const string AfterReadFromCardOffline = nameof(AfterReadFromCardOffline);

        public const string BeforeWriteToCardOnline = nameof(BeforeWriteToCardOnline);
        /// <summary>
        /// Unlike its neighbours, this value is not the field name, so anything that uses this
        /// topic as a literal string must use the value shown.
        /// </summary>
        public const string BeforeWriteToCardOffline = "BeforeWriteCardOffline";
        public const string AfterWriteToCardOnline = nameof(AfterWriteToCardOnline);
        public const string AfterWriteToCardOffline = nameof(AfterWriteToCardOffline);

        public const string BeforeCardAccess = nameof(BeforeCardAccess);
        public const string AfterCardAccess = nameof(AfterCardAccess);

        /// <summary>
        /// These three keep literal strings, so renaming a field leaves its topic unchanged.
        /// </summary>
        public const string IssuanceChanged = "IssuanceChanged";
        public const string VerifyIssuance = "VerifyIssuance";
        public const string PackageSwitchingOccurred = "PackageSwitchingOccurred";
        #endregion
    }
}
