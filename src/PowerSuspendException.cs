/*
 * Carries no message or data; only its type distinguishes it.
 */
using System;

namespace MonoScan
{
    public class PowerSuspendException : Exception
    {
        public PowerSuspendException()
        {
        }
    }
}
