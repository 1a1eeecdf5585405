// Stand-in for SciChart (a commercial chart renderer that is not served): the data series hold
// the points appended to them, dropping the oldest beyond FifoCapacity; nothing is drawn.
using System.Collections.Generic;

namespace Abt.Controls.SciChart.Model.DataSeries
{
    public interface IDataSeries
    {
        void Clear();
    }

    public interface IXyDataSeries<TX, TY> : IDataSeries
    {
        IList<TX> XValues { get; }

        IList<TY> YValues { get; }

        void Append(TX x, TY y);
    }

    public class XyDataSeries<TX, TY> : IXyDataSeries<TX, TY>
    {
        private readonly List<TX> xValues = new List<TX>();
        private readonly List<TY> yValues = new List<TY>();

        public int? FifoCapacity { get; set; }

        public IList<TX> XValues => xValues;

        public IList<TY> YValues => yValues;

        public void Append(TX x, TY y)
        {
            lock (xValues)
            {
                xValues.Add(x);
                yValues.Add(y);
                if (FifoCapacity.HasValue && xValues.Count > FifoCapacity.Value)
                {
                    xValues.RemoveAt(0);
                    yValues.RemoveAt(0);
                }
            }
        }

        public void Clear()
        {
            lock (xValues)
            {
                xValues.Clear();
                yValues.Clear();
            }
        }
    }
}
