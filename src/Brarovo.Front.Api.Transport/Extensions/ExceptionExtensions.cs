/*
 * Reads an optional Reason property from any exception by reflection; the error factories use the
 * result as errorReason. It returns null when the runtime type lacks the property or the value is
 * null.
 */
using System;
using System.Reflection;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class ExceptionExtensions
    {
        public static string GetExceptionReason(this Exception exception)
        {
            var reasonProperty = exception.GetType().GetProperty("Reason");
            if (reasonProperty == null)
            {
                return null;
            }

            var reason = reasonProperty.GetValue(exception);
            return reason?.ToString();
        }
    }
}
