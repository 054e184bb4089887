using System.Threading;

namespace Dalvonia
{
    /// <summary>
    /// A countdown whose handle is set when the count reaches zero. Signals beyond the count are
    /// ignored.
    /// </summary>
    public class GCountdownEvent
    {
        private readonly ManualResetEvent _oDone = new ManualResetEvent(false);
        private readonly object _lock = new object();
        private long _nRemain;

        public GCountdownEvent(int nCount)
        {
            _nRemain = nCount;
            if (_nRemain <= 0)
            {
                _nRemain = 0;
                _oDone.Set();
            }
        }

        public void Signal()
        {
            lock (_lock)
            {
                if (_nRemain == 0)
                {
                    return;
                }
                _nRemain--;
                if (_nRemain == 0)
                {
                    _oDone.Set();
                }
            }
        }

        public WaitHandle GetHandle()
        {
            return _oDone;
        }

        public long GetRemainCount()
        {
            lock (_lock)
            {
                return _nRemain;
            }
        }
    }
}
