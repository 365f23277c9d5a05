namespace EZSearchSets.ViewModels
{
    /// <summary>
    /// One level's contribution to the scanned result. The bar is proportional to this level's
    /// share of the total count.
    /// </summary>
    public sealed class TreeLevelRow
    {
        public TreeLevelRow(int level, int count, bool included, int total)
        {
            Level = level;
            Count = count;
            Included = included;
            // A zero total gives every row a share of 0 instead of a division by zero.
            Share = total > 0 ? (double)count / total : 0.0;
        }

        public int Level { get; }
        public int Count { get; }
        public bool Included { get; }
        public double Share { get; }

        public string LevelText => $"Level {Level}";
        public string CountText => Count.ToString("N0");
        /// <summary>
        /// The 4-unit minimum keeps an empty level visible. A full share gives 144.
        /// </summary>
        public double BarWidth => 4 + Share * 140;
    }
}
