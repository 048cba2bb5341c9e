/*
 * Serves system parameters from the SystemParameters reference data; the Parameters property loads
 * the list on first use and caches it for the service's lifetime, and both lookups read through
 * that property.
 */
using System.Collections.Generic;
using TALMEBEX.Infrastructure;
using TALMEBEX.Infrastructure.Interface.WICExtensions;
using TALMEBEX.SystemParameterController.Interface.BusinessEntities;
using TALMEBEX.SystemParameterController.Interface.Services;

namespace TALMEBEX.SystemParameterController
{
    /// <summary>System parameters read once from Data/SystemParameters.xml.</summary>
    public class SystemParameterService : ISystemParameterService
    {
        private List<cSystemParameter> _parameters;

        private List<cSystemParameter> Parameters
        {
            get { return _parameters ?? (_parameters = ReferenceData.Load<cSystemParameter>("SystemParameters")); }
        }

        public List<cSystemParameter> GetSystemParameters()
        {
            // A new list is returned, so callers adding or removing entries leave the cache alone;
            // the parameter objects in it are still shared.
            return new List<cSystemParameter>(Parameters);
        }

        public cSystemParameter GetSystemParameter(string name)
        {
            return Parameters.Find(param => param.Name.IsEqual(name));
        }
    }
}
