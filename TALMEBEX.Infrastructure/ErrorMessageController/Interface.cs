using TALMEBEX.ErrorMessageController.Interface.BusinessEntities;

namespace TALMEBEX.ErrorMessageController.Interface.BusinessEntities
{
    public class cErrorMessage
    {
        /// <summary>The message shown to users; a string.Format template.</summary>
        public string PublicErrorDc { get; set; }
    }
}

namespace TALMEBEX.ErrorMessageController.Interface.Services
{
    public interface IErrorMessageService
    {
        /// <summary>The message with that number, or null when there is none.</summary>
        cErrorMessage GetErrorMessage(int errorNumber);
    }
}
