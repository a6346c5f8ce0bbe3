/*
 * Turns three delegates into an IEnumerable. Each enumeration calls reset, reads count once, then
 * calls next that many times. Because the enumerator is an iterator, none of the delegates runs
 * until the first MoveNext.
 */
using System;
using System.Collections.Generic;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class MsBitsEnum<T> : IEnumerable<T>
    {
        private readonly Action _reset;
        private readonly Func<T> _next;
        private readonly Func<int> _count;

        public MsBitsEnum(Action reset, Func<T> next, Func<int> count)
        {
            _reset = reset;
            _next = next;
            _count = count;
        }

        public IEnumerator<T> GetEnumerator()
        {
            _reset();
            var n = _count();
            for (int i = 0; i < n; i++)
            {
                yield return _next();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
