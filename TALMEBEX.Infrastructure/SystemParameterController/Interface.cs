using System.Collections.Generic;
using TALMEBEX.SystemParameterController.Interface.BusinessEntities;

namespace TALMEBEX.SystemParameterController.Interface.BusinessEntities
{
    /// <summary>A named setting; ParameterTypeCd (CHAR, DEC, INT, DECP, INTP) says which value holds it.</summary>
    public class cSystemParameter
    {
        public string Name { get; set; }
        public string ParameterTypeCd { get; set; }
        public string CharacterValue { get; set; }
        public decimal? DecimalValue { get; set; }
        public int? IntegerValue { get; set; }
        public decimal? PairMin { get; set; }
        public decimal? PairMax { get; set; }
    }
}

namespace TALMEBEX.SystemParameterController.Interface.Services
{
    public interface ISystemParameterService
    {
        List<cSystemParameter> GetSystemParameters();

        /// <summary>The parameter of that name, ignoring case, or null.</summary>
        cSystemParameter GetSystemParameter(string name);
    }
}
