/*
 * Holds one per-field rule. LoadCsvFile finds FieldName among the header columns and applies
 * TransformType "DATE_FORMAT" or "REG_EXP", using TransformFrom and TransformTo.
 */
namespace DWJobs.DataSourceLoader
{
    public class FieldTransformation
    {
        public FieldTransformation(string fieldName, string transformType, string transformFrom, string transformTo)
        {
            FieldName = fieldName;
            TransformType = transformType;
            TransformFrom = transformFrom;
            TransformTo = transformTo;
        }

        public string FieldName { get; set; }
        public string TransformType { get; set; }
        public string TransformFrom { get; set; }
        public string TransformTo { get; set; }
    }
}
