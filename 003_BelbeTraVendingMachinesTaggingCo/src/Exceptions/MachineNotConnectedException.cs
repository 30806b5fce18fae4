/*
 * An exception type that carries a caller-supplied message and derives from ApplicationException.
 */
using System;

namespace BelbeTra.VendingMachines.Tagging.Core.Exceptions
{
    public class MachineNotConnectedException : ApplicationException
    {
        public MachineNotConnectedException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so the original stack trace stays
        /// available.
        /// </summary>
        public MachineNotConnectedException(string msg, Exception innerException) : base(msg, innerException)
        {
        }
    }
}
