/*
 * Registers EBT service implementations against their interfaces in the root work item, which
 * arrives by constructor injection and is kept for AddServices. Each service is added on demand,
 * so it is built on first request; only the pending benefit validation service is then requested
 * at once, so it is created while the module loads.
 */
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.ObjectBuilder;
using System.Reflection;
using System.Windows.Forms;

namespace TALMEBEX.EBTServices
{
    public class Module:ModuleInit
    {
        #region Constructors and loading
        Microsoft.Practices.CompositeUI.WorkItem _rootWorkItem;
        /// <summary>
        /// ObjectBuilder uses this constructor and fills the parameter from the registered
        /// services.
        /// </summary>
        [InjectionConstructor]
        public Module([ServiceDependency]WorkItem rootWorkItem)
        {
            _rootWorkItem = rootWorkItem;
        }

        public override void Load()
        {
            base.Load();
        }
        #endregion

        public override void AddServices()
        {
            //-------------Rule and Utilities--------
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.EBTServices.FoodIssuanceEBTService, TALMEBEX.EBTServices.Interface.Services.IFoodIssuanceEBTService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.EBTServices.FoodBenefitsEBTService, TALMEBEX.EBTServices.Interface.Services.IFoodBenefitsEBTService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.EBTServices.CardEBTService, TALMEBEX.EBTServices.Interface.Services.ICardEBTService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.EBTServices.DistributionPurchaseEBTService, TALMEBEX.EBTServices.Interface.Services.IDistributionPurchaseEBTService>();
            // The Get call below requires this registration to come first; passing true makes that
            // call create the service now.
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.EBTServices.PendingBenefitValidationEBTService, TALMEBEX.EBTServices.Interface.Services.IPendingBenefitValidationEBTService>();
            //------Validation and rules
            _rootWorkItem.Services.Get<TALMEBEX.EBTServices.Interface.Services.IPendingBenefitValidationEBTService>(true);
            base.AddServices();
        }
    }
}
