/*
 * Checks small parsing and formatting helpers: recorder step properties read from comma-separated
 * key=value text, log lines built by OutputLogEvent, and the boolean text conversions in
 * AmlUtilities.
 */
using AutoMate.Tasks.Constructs;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void RecorderPropertiesKeepDoubledCommas()
        {
            var construct = new RecorderStepConstruct("RecordID=r,StepID=s,StepLabel=a,,b");
            // A doubled comma stands for one literal comma inside a value.
            Assert.Equal(("r", "s", "a,b"), (construct.RecordID, construct.StepID, construct.StepLabel));

            construct = new RecorderStepConstruct("recordid=r,StepID=,Other=x");
            // Keys match only in their exact case, an empty value reads as null, and the unknown
            // key causes no error.
            Assert.Equal(((string)null, (string)null, (string)null), (construct.RecordID, construct.StepID, construct.StepLabel));
        }

        [Fact]
        public void LogEntryNamesTheStepOnlyWhenThereIsOne()
        {
            Assert.Equal("[Main](Step 3) done", new OutputLogEvent(OutputLogEventType.Info, "Main", 3, "done").GetLogFileEntry());
            // With step 0, the function and step prefix is left out.
            Assert.Equal("started", new OutputLogEvent(OutputLogEventType.Info, "Main", 0, "started").GetLogFileEntry());
        }

        [Fact]
        public void BooleanTextReadsKnownWordsAndFallsBackOtherwise()
        {
            Assert.True(AmlUtilities.BooleanFromStringValue("yes", false));
            Assert.True(AmlUtilities.BooleanFromStringValue("True", false));
            Assert.False(AmlUtilities.BooleanFromStringValue("0", true));
            // An unknown word or null returns the fallback that was passed in.
            Assert.True(AmlUtilities.BooleanFromStringValue("maybe", true));
            Assert.False(AmlUtilities.BooleanFromStringValue(null, false));

            Assert.Equal("1", AmlUtilities.NumericStringFromBoolean(true));
            // With the second argument true, the one-letter form is written.
            Assert.Equal("F", AmlUtilities.TrueFalseStringFromBoolean(false, true));
            Assert.Equal("Y", AmlUtilities.YesNoStringFromBoolean(true, true));
            Assert.Equal("NO", AmlUtilities.StringFromBoolean(false));
        }
    }
}
