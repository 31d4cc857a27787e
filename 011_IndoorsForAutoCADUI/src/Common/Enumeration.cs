namespace IndoorsForAutoCAD.Common
{
    /// <summary>
    /// Base for classes whose static instances form a closed set of named values.
    /// </summary>
    public abstract class Enumeration
    {
        protected Enumeration(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int Value { get; }
        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }
}
