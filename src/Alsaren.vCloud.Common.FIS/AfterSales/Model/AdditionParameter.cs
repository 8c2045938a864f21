/*
 * Holds a name, a type name and a value as three strings that are set once in the constructor and
 * never checked or parsed.
 */
namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    public class AdditionParameter
    {
        public string Name { get; }
        public string TypeName { get; }
        public string Value { get; }

        public AdditionParameter(string name, string typeName, string value)
        {
            Name = name;
            TypeName = typeName;
            Value = value;
        }
    }
}
