using System;

namespace ArcGISForCad.Rest.Exceptions
{
    /// <summary>
    /// A REST request that failed, with the failure's message and its inner exception.
    /// </summary>
    public class RestResponseException : Exception
    {
        public RestResponseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
