using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Practices.CompositeUI;
using Microsoft.Practices.ObjectBuilder;

namespace TALMEBEX.Infrastructure
{
    /// <summary>
    /// The shell builds this module with the root WorkItem and calls AddServices, which registers
    /// the infrastructure services; each is built on its first Get.
    /// </summary>
    public class Module : ModuleInit
    {
        private WorkItem _rootWorkItem;

        [InjectionConstructor]
        public Module([ServiceDependency] WorkItem rootWorkItem)
        {
            _rootWorkItem = rootWorkItem;
        }

        public override void AddServices()
        {
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.SystemParameterController.SystemParameterService, TALMEBEX.SystemParameterController.Interface.Services.ISystemParameterService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.FoodRuleController.FoodRuleService, TALMEBEX.FoodRuleController.Interface.Services.IFoodRuleService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.ErrorMessageController.ErrorMessageService, TALMEBEX.ErrorMessageController.Interface.Services.IErrorMessageService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.CodeController.CodeService, TALMEBEX.CodeController.Interface.Services.ICodeService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.LAClinicCountiesController.LocalAgencyService, TALMEBEX.LAClinicCountiesController.Interface.Services.ILocalAgencyService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.ProfileFallbackController.ProfileFallbackService, TALMEBEX.ProfileFallbackController.Interface.Services.IProfileFallbackService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.SystemAdminCSProxyService.SystemAdminClinicService, TALMEBEX.SystemAdminCSProxyService.ISystemAdminClinicService>();
            _rootWorkItem.Services.AddOnDemand<TALMEBEX.ClinicServicesDataModule.ClinicServicesDataModuleService, TALMEBEX.ClinicServicesDataModule.Interface.Services.IClinicServicesDataModuleService>();
            base.AddServices();
        }
    }

    /// <summary>
    /// Reads the records of the reference data file Data/&lt;name&gt;.xml under the application
    /// folder; its root element is &lt;name&gt; and each child element is one T.
    /// </summary>
    internal static class ReferenceData
    {
        public static List<T> Load<T>(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name + ".xml");
            using (FileStream stream = File.OpenRead(path))
            {
                return (List<T>)new XmlSerializer(typeof(List<T>), new XmlRootAttribute(name)).Deserialize(stream);
            }
        }
    }
}
