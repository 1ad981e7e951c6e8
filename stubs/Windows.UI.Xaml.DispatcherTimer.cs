// Stand-in for the Windows Runtime's Windows.UI.Xaml.DispatcherTimer: ticks every Interval until
// stopped, on a thread-pool thread instead of the UI thread.
using System;
using System.Threading;

namespace Windows.UI.Xaml
{
    public class DispatcherTimer
    {
        private Timer m_timer;
        private int m_generation;
        private object m_lock = new object();

        public TimeSpan Interval { get; set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            lock (m_lock)
            {
                m_timer?.Dispose();
                m_generation++;
                m_timer = new Timer(onTimer, m_generation, Interval, Interval);
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                m_timer?.Dispose();
                m_timer = null;
                m_generation++;
            }
        }

        private void onTimer(object generation)
        {
            lock (m_lock)
            {
                if ((int)generation != m_generation)
                {
                    return;
                }
            }
            Tick?.Invoke(this, null);
        }
    }
}
