/*
 * Declares what benefit validation reads from its host: the participants, income family and
 * removed SFI foods in play, whether the session is online and the card has been read, and the
 * card's items grouped by issuance period. It also declares conversions that turn issued,
 * participant-issued, adjustment, SFI or category/subcategory food records into IssuanceItem
 * values for a period.
 */
using System;
using System.Collections.Generic;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;

namespace TALMEBEX.EBTServices.Interface.BusinessEntities.Custom
{
    public interface IValidationHelper
    {
        ClientList<cParticipant> AvailableParticipants { get; }
        cIncomeFamily CurrentIncomeFamily { get; }
        ClientList<cSFIFoodItem> AllRemovedFoodItems { get; }
        bool IsOnline { get; }
        DateTime CurrentPeriodIssuanceDate { get; }
        DateTime CurrentPeriodIssuanceDateFromDate(DateTime dateToUse);
        Dictionary<IssuanceDates, ClientList<IssuanceItem>> ItemsOnCard { get; }
        IssuanceItem ItemFromIssuedFood(cEBTIssuedFood food, IssuanceDates periodDates = null, decimal? newQuantity = null);
        IssuanceItem ItemFromParticipantIssuedFood(cParticipantEBTIssueFood food, IssuanceDates periodDates = null, decimal? newQuantity = null);
        IssuanceItem ItemFromAdjustmentFood(cEBTAdjustmentFood food, IssuanceDates periodDates = null);
        /// <summary>
        /// Unlike the other food conversions, periodDates has no default here and must be passed;
        /// ItemFromCatSubcat likewise needs the period and an explicit quantity.
        /// </summary>
        IssuanceItem ItemFromSFIFoodItem(cSFIFoodItem food, IssuanceDates periodDates, decimal? newQuantity = null);
        IssuanceItem ItemFromCatSubcat(short cat, short subCat, decimal qty, IssuanceDates period);
        decimal GetPurchasedFoodQuantity(IssuanceItem compItem);
        List<long> UniqueBenefitIDsByDate(DateTime fdtu);
        bool HasCardBeenRead { get; }
    }
}
