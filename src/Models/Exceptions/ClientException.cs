/*
 * Turns the error payload parsed from an API response into a throwable exception, copying its
 * message and trace and rebuilding the nested error chain as nested ClientException objects.
 */
using System;

namespace ObdeDex.Models.Exceptions
{
    /// <summary>
    /// Exception from API.
    /// </summary>
    public class ClientException : Exception
    {
        public ClientException(ApiException exception, string statusCode = null)
        {
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            StatusCode = statusCode;

            // The recursion stops at the first inner error that is null. Target and Details are
            // not carried over.
            if (exception.InnerError != null)
                InnerException = new ClientException(exception.InnerError);
        }

        public ClientException(ApiInnerException exception)
        {
            Message = exception.Message;
            StackTrace = exception.StackTrace;

            if (exception.InnerError != null)
                InnerException = new ClientException(exception.InnerError);
        }

        public ClientException(string message, string statusCode)
        {
            Message = message;
            StatusCode = statusCode;
        }

        public override string Message { get; }

        public override string StackTrace { get; }

        /// <summary>
        /// StatusCode
        /// </summary>
        public string StatusCode { get; }

        /// <summary>
        /// This hides the base property, so the chain can only be reached through a ClientException
        /// reference. Read through an Exception reference, InnerException stays null because no
        /// constructor passes it to the base.
        /// </summary>
        public new ClientException InnerException { get; }
    }
}
