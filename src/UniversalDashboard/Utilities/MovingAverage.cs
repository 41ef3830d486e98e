using System.Collections.Generic;

namespace UniversalDashboard.Utilities
{
    /// <summary>
    /// The mean of the last few values, so one outlier only shifts it partly.
    /// </summary>
    public class MovingAverage
    {
        private readonly int _windowSize;
        private readonly Queue<long> _values = new Queue<long>();
        private long _sum;

        public MovingAverage(int windowSize)
        {
            _windowSize = windowSize;
        }

        public double NextValue(long value)
        {
            lock (_values)
            {
                _values.Enqueue(value);
                _sum += value;
                if (_values.Count > _windowSize)
                {
                    _sum -= _values.Dequeue();
                }
                return (double)_sum / _values.Count;
            }
        }
    }
}
