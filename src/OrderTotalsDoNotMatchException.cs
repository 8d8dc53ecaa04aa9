/*
 * Declares a serializable exception for order totals that do not match, with the standard
 * constructors: none, message, message with inner exception, and a protected one that rebuilds it
 * from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace ImportCSV
{
    [Serializable]
    public class OrderTotalsDoNotMatchException : Exception
    {
        public OrderTotalsDoNotMatchException()
        {
        }

        public OrderTotalsDoNotMatchException(string message)
            : base(message)
        {
        }

        public OrderTotalsDoNotMatchException(string message, Exception inner)
            : base(message, inner)
        {
        }
        protected OrderTotalsDoNotMatchException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    }
}
