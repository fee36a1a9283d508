/*
 * Exception carrying only a message, a separate type so handlers can catch it apart from others.
 */
using System;

namespace ZENLAVO.SelvoLin.Models
{
    class RetryableOperationException : Exception
    {
        public RetryableOperationException(string message): base(message)
        {
        }
    }
}
