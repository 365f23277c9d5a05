using System.Collections.Generic;
using System.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Ascending -> descending -> none for one column at a time; cycling another
    /// column starts it ascending.</summary>
    public sealed class SortState
    {
        public const int None = 0;
        public const int Ascending = 1;
        public const int Descending = 2;

        public string Column { get; private set; } = "";
        public int Direction { get; private set; }

        public void Cycle(string column)
        {
            // Switching to another column always restarts at Ascending, whatever the old direction
            // was.
            if (column != Column)
            {
                Column = column;
                Direction = Ascending;
                return;
            }
            // Cycles 1 to 2 to 0; from None the same column goes back to Ascending.
            Direction = (Direction + 1) % 3;
        }

        public void Reset()
        {
            Column = "";
            Direction = None;
        }

        public int DirectionFor(string column)
        {
            return column == Column ? Direction : None;
        }

        /// <summary>Stable under reversal: ties keep their original order in both
        /// directions, so flipping Ascending/Descending only mirrors the strict order.</summary>
        public IEnumerable<T> Apply<T>(IEnumerable<T> items, IComparer<T> ascending)
        {
            // Returns the input itself, not a copy, when there is nothing to sort.
            if (Direction == None || ascending == null) return items;

            var marked = items.Select((item, index) => (item, index)).ToList();
            int sign = Direction == Descending ? -1 : 1;
            marked.Sort((a, b) =>
            {
                // The original index breaks ties, so equal items keep their input order in both
                // directions. List.Sort alone is unstable.
                int comparison = sign * ascending.Compare(a.item, b.item);
                return comparison != 0 ? comparison : a.index.CompareTo(b.index);
            });
            // Materialized so the result does not depend on later changes to the source.
            return marked.Select(pair => pair.item).ToList();
        }
    }
}
