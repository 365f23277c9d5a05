namespace EZSearchSets.ViewModels
{
    /// <summary>One entry in a short picker: a value, its label, and an optional note underneath.</summary>
    public sealed class Choice<T>
    {
        public Choice(T value, string label, string description = "")
        {
            Value = value;
            Label = label;
            Description = description;
        }

        public T Value { get; }
        public string Label { get; }
        public string Description { get; }

        /// <summary>
        /// WPF pickers without a template show this text.
        /// </summary>
        public override string ToString() => Label;
    }
}
