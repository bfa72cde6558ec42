/*
 * Holds a parameter name, type and value as three settable strings, all set together by the
 * constructor.
 */
namespace DWJobs.DataSourceLoader
{
    public class ProcParameter
    {
        public ProcParameter(string paramName, string paramType, string paramValue)
        {
            ParamName = paramName;
            ParamType = paramType;
            ParamValue = paramValue;
        }

        public string ParamName { get; set; }
        public string ParamType { get; set; }
        public string ParamValue { get; set; }
    }
}
