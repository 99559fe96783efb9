/*
 * Builds a recorder step record from comma-separated Name=value pairs, setting each string
 * property whose name matches exactly through reflection.
 */
using System.Linq;

namespace AutoMate.Tasks.Constructs
{
    public class RecorderStepConstruct
    {
        public string RecordID { get; set; } = null;
        public string StepID { get; set; } = null;
        public string StepLabel { get; set; } = null;

        public RecorderStepConstruct()
        { }

        public RecorderStepConstruct(string text)
        {
            // A doubled comma escapes a literal comma: it becomes a double quote before the split
            // and turns back into a comma afterwards, so "StepLabel=a,,b,StepID=2" yields
            // StepLabel "a,b" and StepID "2".
            var listOfProperties = text.Replace(",,", "\"").Split(',').ToList();

            var properties = typeof(RecorderStepConstruct).GetProperties();
            foreach (var toBeSet in listOfProperties)
            {
                var keyVal = toBeSet.Replace("\"", ",").Split('=');

                foreach (var property in properties)
                {
                    if (property.Name == keyVal[0])
                    {
                        // Pairs with no value or an empty value leave the property null, and
                        // unknown names are ignored.
                        if (keyVal.Length > 1 && !string.IsNullOrEmpty(keyVal[1]))
                            property.SetValue(this, keyVal[1]);
                        break;
                    }
                }
            }
        }
    }
}
