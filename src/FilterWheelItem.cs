namespace ASCOM.FLI
{
    /// <summary>
    /// One slot of the wheel: the filter name the device reports, the name the user gave it and the
    /// focus offset.
    /// </summary>
    internal class FilterWheelItem
    {
        public FilterWheelItem(string name)
        {
            Name = name;
            AltName = name;
        }

        public string Name { get; }

        public string AltName { get; set; }

        public int Offset { get; set; }

        public override string ToString() => $"{Name} '{AltName}' {Offset}";
    }
}
