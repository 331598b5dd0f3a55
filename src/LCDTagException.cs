/*
 * Error type that LCDTagAPI throws for bad arguments, port failures, timeouts and rejected
 * replies.
 */
using System;

namespace JALMENO.LCDTag
{
    public class LCDTagException:Exception
    {
        public LCDTagException() : base() { }
        public LCDTagException(String message):base(message) { }
        public LCDTagException(String message, Exception innerException) : base(message,innerException) { }
    }
}
