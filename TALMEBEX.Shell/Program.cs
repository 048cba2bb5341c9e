/*
 * Runs the EBT benefit services from the command line. Main checks the arguments, Start builds a
 * root WorkItem with login and security services, a processor item and two modules, LoadFamily
 * loads one benefit family into the card and pending-validation services, and RunJob runs each
 * named job in turn against the given writer. Every job takes its services from that same root
 * WorkItem, so all jobs of one command line work on the same service instances. Start must come
 * before LoadFamily and LoadFamily before any job, because the jobs fetch services with
 * ensureExists set and read the loaded family.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Practices.CompositeUI;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities;
using TALMEBEX.ClinicServicesDataModule.Interface.BusinessEntities.Custom;
using TALMEBEX.ClinicServicesDataModule.Interface.Services;
using TALMEBEX.EBTServices;
using TALMEBEX.EBTServices.Interface.BusinessEntities.Custom;
using TALMEBEX.EBTServices.Interface.Services;
using TALMEBEX.EDISDataDefinitions;
using TALMEBEX.Infrastructure.Interface.BusinessEntities;
using TALMEBEX.LoginController.Interface.Services;
using TALMEBEX.SecurityController.Interface.Services;
using TALMEBEX.Stubs.EBTProcessor;
using TALMEBEX.Stubs.SignIn;

namespace TALMEBEX.Shell
{
    /// <summary>
    /// Does the CAB shell's part: builds the root WorkItem, loads the modules, loads a benefit
    /// family and runs the jobs named on the command line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The job names RunJob handles; Main rejects any later argument not among them, compared
        /// case-sensitively, so "Load" fails where "load" passes.
        /// </summary>
        public static readonly string[] Jobs = { "load", "issuances", "issue", "read", "transfer", "resend", "purchase", "validate", "history" };

        public static int Main(string[] args)
        {
            // The first argument is the family id and the rest are jobs run in the order given; a
            // job named twice runs twice, and an id with no jobs only loads the family.
            if (args.Length == 0 || args.Skip(1).Any(job => !Jobs.Contains(job)))
            {
                Console.WriteLine("usage: TALMEBEX.Shell.exe <family id> [" + string.Join("|", Jobs) + "]...");
                return 1;
            }
            WorkItem root = Start();
            // new Guid throws FormatException for an id that is not a GUID; nothing here catches
            // it, so a bad id ends the program with that exception instead of the usage text.
            LoadFamily(root, new Guid(args[0]));
            foreach (string job in args.Skip(1))
            {
                Console.WriteLine("== " + job);
                RunJob(root, job, Console.Out);
            }
            return 0;
        }

        /// <summary>Creates the root WorkItem with the stand-ins, then loads 003's module and the EBT module.</summary>
        public static WorkItem Start()
        {
            WorkItem root = new WorkItem();
            root.Services.Add<ILoginService>(new LoginService());
            root.Services.Add<ISecurityService>(new SecurityService());
            // Added to Items rather than Services, so it is registered with the WorkItem's event
            // broker but cannot be fetched with Services.Get.
            root.Items.Add(new EBTProcessorStandIn());
            LoadModule(root.Items.AddNew<TALMEBEX.Infrastructure.Module>());
            // LoadModule runs Load and AddServices on the Infrastructure module before the EBT
            // module is built, so services the first registers can already be resolved for the
            // second's injected constructor and properties.
            LoadModule(root.Items.AddNew<TALMEBEX.EBTServices.Module>());
            return root;
        }

        private static void LoadModule(ModuleInit module)
        {
            module.Load();
            module.AddServices();
        }

        /// <summary>Loads the family through the clinic data module and points the card services at it.</summary>
        public static void LoadFamily(WorkItem root, Guid familyId)
        {
            // GetBenefitFamily runs before the lines below read the clinic service's
            // CurrentIncomeFamily and BenefitFamilyDatasetEntity.
            IClinicServicesDataModuleService clinic = root.Services.Get<IClinicServicesDataModuleService>(true);
            clinic.GetBenefitFamily(familyId);
            // A family with no current active card gives card number 0, and both the card and the
            // validation service receive that 0.
            decimal cardNr = clinic.CurrentIncomeFamily.CurrentActiveCard?.CardNr ?? 0;
            ICardEBTService card = root.Services.Get<ICardEBTService>(true);
            card.SetBenefitFamilyDataSetEntity(clinic.BenefitFamilyDatasetEntity);
            card.SetEBTCardNr(cardNr);
            IPendingBenefitValidationEBTService validation = root.Services.Get<IPendingBenefitValidationEBTService>(true);
            validation.SetBenefitFamilyDataSetEntity(clinic.BenefitFamilyDatasetEntity);
            validation.SetEBTCardNr(cardNr);
            root.Services.Get<IFoodIssuanceEBTService>(true).Reset();
        }

        /// <summary>
        /// There is no default case: a name outside the switch writes nothing and returns normally,
        /// so callers other than Main must check names against Jobs themselves.
        /// </summary>
        public static void RunJob(WorkItem root, string job, TextWriter output)
        {
            switch (job)
            {
                case "load":
                    // Prints each of these five interfaces with the full name of the class the
                    // WorkItem resolves it to; Get with ensureExists builds a service registered
                    // on demand and throws for one not registered at all.
                    foreach (Type service in new[] { typeof(IFoodIssuanceEBTService), typeof(IFoodBenefitsEBTService), typeof(ICardEBTService), typeof(IDistributionPurchaseEBTService), typeof(IPendingBenefitValidationEBTService) })
                        output.WriteLine(service.Name + ": " + root.Services.Get(service, true).GetType().FullName);
                    break;
                case "issuances":
                    IFoodBenefitsEBTService benefits = root.Services.Get<IFoodBenefitsEBTService>(true);
                    benefits.InitializeIssuances();
                    PrintIssuances(benefits.CurrentBenefitFamily, output);
                    foreach (Alert alert in benefits.CurrentAlerts)
                        output.WriteLine("alert " + alert.Number + " " + alert.Title + ": " + alert.Alert);
                    output.WriteLine("new: " + benefits.HasNewBenefits + ", removed: " + benefits.HasRemovedBenefits + ", reissued: " + benefits.HasReissuedBenefits + ", extra month allowed: " + benefits.CanAddExtraMonth);
                    break;
                case "issue":
                    // The new issuances go to the distribution service before the write;
                    // HasAnythingToWrite is only printed, and IssueBenefits is called whatever it
                    // says.
                    AddNewIssuances(root);
                    IFoodIssuanceEBTService issuance = root.Services.Get<IFoodIssuanceEBTService>(true);
                    output.WriteLine("to write: " + issuance.HasAnythingToWrite + ", card " + issuance.IssuanceDescriptionForSignature);
                    output.WriteLine("written: " + issuance.IssueBenefits());
                    PrintItems(issuance.ItemsOnCard, output);
                    break;
                case "read":
                    ICardEBTService card = root.Services.Get<ICardEBTService>(true);
                    output.WriteLine("active card in reader: " + card.VerifyActiveCardInReader());
                    Dictionary<IssuanceDates, ClientList<IssuanceItem>> onCard;
                    // onCard comes from ReadActiveCard's out parameter and is printed whatever the
                    // read returned.
                    output.WriteLine("read: " + card.ReadActiveCard(out onCard));
                    PrintItems(onCard, output);
                    break;
                case "transfer":
                    IFoodIssuanceEBTService transfer = root.Services.Get<IFoodIssuanceEBTService>(true);
                    output.WriteLine("transfers pending: " + transfer.AnyTransfersPending + ", card read first: " + transfer.DoesTransferRequireCardRead);
                    PrintItems(transfer.ItemsToTransfer, output);
                    // IssueBenefits with forTransfer set runs only when a transfer is pending;
                    // otherwise the job just reports the flags and lists ItemsToTransfer.
                    if (transfer.AnyTransfersPending)
                        output.WriteLine("transferred: " + transfer.IssueBenefits(forTransfer: true));
                    break;
                case "resend":
                    ICardEBTService resend = root.Services.Get<ICardEBTService>(true);
                    output.WriteLine("resend id: " + resend.ResendBenefits() + ", successful: " + resend.LastCallSuccessful + ", result: " + resend.LastOnlineResult);
                    break;
                case "purchase":
                    AddNewIssuances(root);
                    IDistributionPurchaseEBTService purchase = root.Services.Get<IDistributionPurchaseEBTService>(true);
                    // Takes the first item flagged DirectShipInd over all periods in the
                    // dictionary's order; with none, the job says so and stops before any
                    // purchase.
                    IssuanceItem item = purchase.ItemsToIssue.Values.SelectMany(items => items).FirstOrDefault(i => i.DirectShipInd);
                    if (item == null)
                    {
                        output.WriteLine("no direct-ship item to issue");
                        break;
                    }
                    output.WriteLine("direct ship allowed: " + purchase.AllowDirectShip + ", " + item.FullDescription + " to issue: " + item.Quantity);
                    purchase.UpdatePurchasedFood(item, 1);
                    output.WriteLine("purchased " + purchase.GetPurchasedFoodQuantity(item) + ", saved: " + purchase.SavePurchasedFood());
                    // The purchase figures are built from the saved food, so the screen rebuilds the issuance.
                    List<cParticipantEBTIssuance> pending = purchase.NewIssuances.ToList();
                    // ToList copied the new issuances first, so they are still at hand to re-add
                    // one by one after ClearNewAndDeletedIssuances.
                    purchase.ClearNewAndDeletedIssuances();
                    pending.ForEach(purchase.AddToNewIssuances);
                    // The item is found again by Equals in ItemsToIssue as it stands after the
                    // re-add, so the figures below come from that entry; First throws
                    // InvalidOperationException if no equal item is there.
                    item = purchase.ItemsToIssue.Values.SelectMany(items => items).First(i => i.Equals(item));
                    output.WriteLine(item.FullDescription + " to issue: " + item.Quantity + ", new " + purchase.GetNewPurchases(item) + ", previous " + purchase.GetPreviousPurchases(item) + ", total " + purchase.GetTotalPurchases(item)
                        + ", distributed " + purchase.GetTotalDistributions(item) + ", undistributed " + purchase.GetUndistributedQuantity(item));
                    ClientList<Alert> alerts;
                    output.WriteLine("valid: " + purchase.ValidateItemsToIssue(out alerts));
                    break;
                case "validate":
                    IClinicServicesDataModuleService clinic = root.Services.Get<IClinicServicesDataModuleService>(true);
                    cIncomeFamily family = clinic.CurrentIncomeFamily;
                    PrintLastIssuance(family, "before: ", output);
                    // Built through Items.AddNew, so the WorkItem registers it with the event
                    // broker and its OnValidateBenefits event reaches the subscribers; the printed
                    // result is the third argument as a subscriber left it. Unlike LoadFamily,
                    // this reads CurrentActiveCard.CardNr directly, so the family needs an active
                    // card.
                    output.WriteLine("validation: " + root.Items.AddNew<ValidateBenefitsHost>().Validate(clinic.BenefitFamilyDatasetEntity, family.CurrentActiveCard.CardNr));
                    PrintLastIssuance(family, "after: ", output);
                    break;
                case "history":
                    // The history call below is made on the concrete FoodIssuanceEBTService, so
                    // the registered issuance service must be that class; any other class makes
                    // this cast throw InvalidCastException.
                    FoodIssuanceEBTService history = (FoodIssuanceEBTService)root.Services.Get<IFoodIssuanceEBTService>(true);
                    foreach (cParticipant part in history.CurrentBenefitFamily.CurrentParticipants)
                    {
                        // The window runs from this date one year ago to today, both at midnight
                        // since DateTime.Today has no time part.
                        FoodIssuancePersonHistory personHistory = history.RetrieveFoodIssuancePersonHistory(part, DateTime.Today.AddYears(-1), DateTime.Today);
                        output.WriteLine(part.FullNameFirstNameFirst + ": " + (personHistory == null ? "no history" : personHistory.IssuedItemsList.Count + " issued, " + personHistory.PurchaseItemsList.Count + " purchases"));
                        if (personHistory == null)
                            continue;
                        foreach (IssuanceItem issued in personHistory.IssuedItemsList)
                            output.WriteLine("  issued from " + issued.IssuanceStartDate.ToString("yyyy-MM-dd") + ": " + string.Join(", ", issued.EBTIssuedFoods.Select(food => food.UnitsIssued + " x food " + food.MdmFoodId)));
                        // A purchase with an empty Foods list prints "nothing taken off" instead
                        // of quantities.
                        foreach (PersonPurchaseItem bought in personHistory.PurchaseItemsList)
                            output.WriteLine("  purchase " + bought.TransactionUniqueId + " on " + bought.PurchaseDate.ToString("yyyy-MM-dd") + ": " + (bought.Foods.Count == 0 ? "nothing taken off" : string.Join(", ", bought.Foods.Select(food => food.Quantity.ToString()))));
                    }
                    break;
            }
        }

        /// <summary>Hands the new issuances to the distribution service, as the issuance screen does.</summary>
        private static void AddNewIssuances(WorkItem root)
        {
            IFoodBenefitsEBTService benefits = root.Services.Get<IFoodBenefitsEBTService>(true);
            IDistributionPurchaseEBTService distribution = root.Services.Get<IDistributionPurchaseEBTService>(true);
            benefits.InitializeIssuances();
            distribution.ClearNewAndDeletedIssuances();
            // Only issuances whose isNew is set are handed over, taken from every current
            // participant; the rest of each participant's list is left out.
            foreach (cParticipant part in benefits.CurrentBenefitFamily.CurrentParticipants)
                foreach (cParticipantEBTIssuance issuance in part.cParticipantEBTIssuanceList.Where(i => i.isNew))
                    distribution.AddToNewIssuances(issuance);
        }

        private static void PrintItems(Dictionary<IssuanceDates, ClientList<IssuanceItem>> items, TextWriter output)
        {
            // One line per period, first and last date as yyyy-MM-dd, then the item descriptions
            // joined with commas; periods come in the dictionary's enumeration order, and an empty
            // dictionary prints nothing.
            foreach (var period in items)
                output.WriteLine(period.Key.FirstDate.ToString("yyyy-MM-dd") + " to " + period.Key.LastDate.ToString("yyyy-MM-dd") + ": " + string.Join(", ", period.Value.Select(item => item.FullDescription)));
        }

        /// <summary>Prints the issuances of the family's latest issue date: type, send date and host, unique issuance numbers.</summary>
        private static void PrintLastIssuance(cIncomeFamily family, string label, TextWriter output)
        {
            List<cEBTIssuance> issuances = family.cEBTCardList.SelectMany(card => card.cEBTIssuanceList).ToList();
            // Issuances come from every card in the family's card list, not only the active one.
            // Casting to DateTimeOffset? makes Max return null for no issuances instead of
            // throwing; then "no issuance" is printed and the loop below, comparing against null,
            // prints nothing.
            DateTimeOffset? last = issuances.Select(issue => (DateTimeOffset?)issue.IssueDt).Max();
            if (last == null)
                output.WriteLine(label + "no issuance");
            // Every issuance sharing the latest IssueDt gets a line; DateTimeOffset equality
            // compares instants, so the same moment under different offsets matches too.
            foreach (cEBTIssuance issue in issuances.Where(issue => issue.IssueDt == last))
                output.WriteLine(label + issue.EBTIssueTypeCd.Trim() + " " + issue.IssueDt.ToString("yyyy-MM-dd HH:mm:ss") + ", sent " + (issue.SendDt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-") + " " + (issue.SendFileNm ?? "-")
                    + ", unique " + string.Join(" ", issue.cEBTUniqueIssuanceList.Select(unique => unique.FirstUseDtAsSaved.ToString("yyyy-MM-dd") + "#" + unique.UniqueIssuanceNr)));
        }

        /// <summary>
        /// Only issuances flagged isNew are listed, one line per participant issuance; each food
        /// prints as "quantity x PCon_ID", and a missing first or last use date leaves that spot
        /// empty.
        /// </summary>
        private static void PrintIssuances(cBenefitFamily family, TextWriter output)
        {
            foreach (cParticipant part in family.CurrentParticipants)
                foreach (cParticipantEBTIssuance issuance in part.cParticipantEBTIssuanceList.Where(i => i.isNew))
                    output.WriteLine(part.FullNameFirstNameFirst + ": " + issuance.PackageName + " " + issuance.FirstUseDtDate?.ToString("yyyy-MM-dd") + " to " + issuance.LastUseDtDate?.ToString("yyyy-MM-dd") + ": "
                        + string.Join(", ", issuance.cParticipantEBTIssueFoodList.Select(food => food.Quantity + " x " + food.PCon_ID)));
        }
    }
}
