/*
 * Holds one preference as a group, a key name and an untyped value; the parameterless constructor
 * starts with an empty group and name and a null value.
 */
namespace ReaderUtils
{
    public class FlowPreferenceItem
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }

        public FlowPreferenceItem()
        {
            Group = string.Empty;
            Name = string.Empty;
            Value = null;
        }

        public FlowPreferenceItem(string group, string name, object value)
        {
            this.Group = group;
            this.Name = name;
            this.Value = value;
        }
    }
}
