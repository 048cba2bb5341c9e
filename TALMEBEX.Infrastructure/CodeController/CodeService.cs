/*
 * Serves code lists from the Codes reference file: the first GetCodeList call loads every row, and
 * each call filters that cache by code type.
 */
using System.Collections.Generic;
using System.Linq;
using TALMEBEX.CodeController.Interface.BusinessEntities;
using TALMEBEX.CodeController.Interface.CodeNames;
using TALMEBEX.CodeController.Interface.Services;
using TALMEBEX.Infrastructure;

namespace TALMEBEX.CodeController
{
    /// <summary>A code as stored in Data/Codes.xml, with the code type it belongs to.</summary>
    public class CodeRow : cCode
    {
        public CodeType CodeType { get; set; }
    }

    public class CodeService : ICodeService
    {
        /// <summary>
        /// Null until the first call, then holds the rows of every code type.
        /// </summary>
        private List<CodeRow> _codes;

        public cCodeType GetCodeList(int codeType, bool flag)
        {
            if (_codes == null)
            {
                _codes = ReferenceData.Load<CodeRow>("Codes");
            }
            // codeType is compared with the enum's integer value, so 0 selects ProdContainerSize
            // and 1 WICFormulaForms. An unknown number gives an empty list, not null.
            return new cCodeType { cCodeList = _codes.Where(code => (int)code.CodeType == codeType).ToList<cCode>() };
        }
    }
}
