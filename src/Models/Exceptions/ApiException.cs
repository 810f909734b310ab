using System;
using System.Collections.Generic;

namespace ObdeDex.Models.Exceptions
{
    /// <summary>
    /// The error details.
    /// </summary>
    public class ApiException
    {
        /// <summary>
        /// The error code.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// A message describing the error.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Trace
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// The target of the error.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// An array of details about specific errors that led to this reported error.
        /// </summary>
        public IEnumerable<Exception> Details { get; set; }

        /// <summary>
        /// An object containing more specific information than the current object about the error.
        /// </summary>
        public ApiInnerException InnerError { get; set; }
    }

    /// <summary>
    /// An object containing more specific information about the error.
    /// </summary>
    public class ApiInnerException
    {
        /// <summary>
        /// A more specific error code than was provided by the containing error.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// A message describing the error, targeted to a developer to make it easier to debug.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Trace
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// An object containing more specific information than the current object about the error.
        /// </summary>
        public ApiInnerException InnerError { get; set; }
    }
}
