/*
 * Queue contract with a count, a membership test and dequeue; implementers must also be
 * disposable.
 */
using System;

namespace BelbeTra.VendingMachines.Tagging.Core
{
    public interface ILockedQueue<T> : IDisposable
    {
        Int32 Count { get; }
        Boolean Contains(T value);        
        T Dequeue();
    }
}
