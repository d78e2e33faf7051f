// Stand-in for the Autodesk Social Core framework (Autodesk.Social.Core.Implementation.Logging), which is not part of
// this project: the argument formatter used by the logging interceptors, and a plain implementation of it.
using System.Linq;

namespace Autodesk.Social.Core.Implementation.Logging
{
    public class OutputData
    {
        public string OutputType { get; set; }
        public string OutputValue { get; set; }
    }

    public interface IArgumentFormatter
    {
        string GetArgumentLogOutput(object[] arguments);
        OutputData GetOutputDataForObject(object value);
    }

    public class ArgumentFormatter : IArgumentFormatter
    {
        public string GetArgumentLogOutput(object[] arguments)
        {
            if (arguments == null)
            {
                return string.Empty;
            }
            return string.Join(", ", arguments.Select(a => GetOutputDataForObject(a).OutputValue));
        }

        public OutputData GetOutputDataForObject(object value)
        {
            return new OutputData
            {
                OutputType = value == null ? "null" : value.GetType().FullName,
                OutputValue = value == null ? "null" : value.ToString()
            };
        }
    }
}
