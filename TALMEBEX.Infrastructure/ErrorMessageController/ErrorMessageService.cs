/*
 * Looks up error messages by number from the ErrorMessages reference file, loading all rows on the
 * first call and searching the cached list after that.
 */
using System.Collections.Generic;
using TALMEBEX.ErrorMessageController.Interface.BusinessEntities;
using TALMEBEX.ErrorMessageController.Interface.Services;
using TALMEBEX.Infrastructure;

namespace TALMEBEX.ErrorMessageController
{
    /// <summary>An error message as stored in Data/ErrorMessages.xml, keyed by its number.</summary>
    public class ErrorMessageRow : cErrorMessage
    {
        public int ErrorNr { get; set; }
    }

    public class ErrorMessageService : IErrorMessageService
    {
        private List<ErrorMessageRow> _messages;

        public cErrorMessage GetErrorMessage(int errorNumber)
        {
            if (_messages == null)
            {
                _messages = ReferenceData.Load<ErrorMessageRow>("ErrorMessages");
            }
            // Find returns the first row with that number, so with duplicate numbers the earlier
            // row in the file wins. No match gives null.
            return _messages.Find(message => message.ErrorNr == errorNumber);
        }
    }
}
