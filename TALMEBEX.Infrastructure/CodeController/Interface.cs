using System.Collections.Generic;
using TALMEBEX.CodeController.Interface.BusinessEntities;

namespace TALMEBEX.CodeController.Interface.BusinessEntities
{
    public class cCode
    {
        public string AssignedCd { get; set; }
        public string LongDc { get; set; }
    }

    /// <summary>The codes of one code type.</summary>
    public class cCodeType
    {
        public List<cCode> cCodeList { get; set; } = new List<cCode>();
    }
}

namespace TALMEBEX.CodeController.Interface.CodeNames
{
    public enum CodeType
    {
        ProdContainerSize,
        WICFormulaForms
    }
}

namespace TALMEBEX.CodeController.Interface.Services
{
    public interface ICodeService
    {
        /// <summary>The codes of the code type whose CodeType value is codeType.</summary>
        cCodeType GetCodeList(int codeType, bool flag);
    }
}
