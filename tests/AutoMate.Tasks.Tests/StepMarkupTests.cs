/*
 * Checks how the step types hold their markup. ExecutableStep strips AM_ENABLED into IsDisabled
 * and parses AmlParameters again whenever Aml is set. Blocks and regions find their function
 * through their parents and report their newest child as LastStep. Region writes and parses two
 * markup forms, and EndRegion keeps RecordingId apart from its stored markup but adds it back in
 * Aml.
 */
using System;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class StepMarkupTests
    {
        [Fact]
        public void ExecutableStepMovesAmEnabledAndFollowsItsMarkup()
        {
            var step = new ExecutableStep(null, "<AMIF EXPRESSION=\"1\" ACTIVITY=\"end\" AM_ENABLED=\"NO\" />");
            Assert.True(step.IsDisabled);
            // AM_ENABLED="NO" is removed from the markup and shows only as IsDisabled.
            Assert.Equal("<AMIF EXPRESSION=\"1\" ACTIVITY=\"end\" />", step.Aml);
            Assert.Equal("AMIF", step.AmlParameters.ActionTag);
            Assert.Equal("end", step.AmlParameters.ActivityId);

            step.Aml = "<AMLOOP TIMES=\"2\" />";
            Assert.Equal("AMLOOP", step.AmlParameters.ActionTag);
            // With no ACTIVITY attribute, the id is an empty string, not null.
            Assert.Equal("", step.AmlParameters.ActivityId);

            // A legacy block keeps only its unclosed start tag.
            Assert.Equal("AMIF", new ExecutableBlock(null, "<AMIF EXPRESSION=\"1\">").AmlParameters.ActionTag);
        }

        [Fact]
        public void NestedBlocksAndRegionsFindTheirFunction()
        {
            var function = new Function { Name = "Main" };
            var region = new Region(function);
            var block = new ExecutableBlock(region, "<AMLOOP />");
            function.Steps.Add(region);
            region.Steps.Add(block);
            // An empty block has no last step.
            Assert.Null(block.LastStep);
            var inner = new ExecutableStep(block, "<AMVARIABLE NAME=\"a\" />");
            block.Steps.Add(inner);

            Assert.Same(function, block.GetParentFunction());
            Assert.Same(function, region.GetParentFunction());
            Assert.Same(inner, block.LastStep);
            Assert.Same(block, region.LastStep);
        }

        [Fact]
        public void RegionMarkupParsesBack()
        {
            var aml = Region.GenerateAml("A & \"B\"", false, "r1");
            // Passing false as the second argument writes COLLAPSE="yes", and the name is
            // XML-escaped; parsing unescapes it back.
            Assert.Equal("<AMREGION NAME=\"A &amp; &quot;B&quot;\" COLLAPSE=\"yes\" RECORDINGID=\"r1\" />", aml);
            Assert.Equal(("A & \"B\"", false, "r1"), Region.ParseAml(aml));

            var nodeAml = Region.GenerateXmlNodeAml("Sum", true, 4);
            // The node form has no angle brackets, ends with a space, and writes COLLAPSE="no" for
            // true.
            Assert.Equal("AMREGION NAME=\"Sum\" COLLAPSE=\"no\" LENGTH=\"4\" ", nodeAml);
            Assert.Equal(("Sum", true, 4, ""), Region.ParseXmlNodeAml(nodeAml));
            // The node parser does not accept the full tag form.
            Assert.Throws<FormatException>(() => Region.ParseXmlNodeAml(Region.GenerateAml("Sum", true)));
        }

        [Fact]
        public void EndRegionKeepsItsRecordingIdOutOfTheStoredMarkup()
        {
            Assert.Equal("<AMENDREGION />", EndRegion.GenerateAml());
            var endRegion = new EndRegion(null, EndRegion.GenerateAml("r1"));
            Assert.Equal("r1", endRegion.RecordingId);
            Assert.Equal("<AMENDREGION RECORDINGID=\"r1\" />", endRegion.Aml);

            endRegion.RecordingId = null;
            // Clearing RecordingId drops the attribute from Aml.
            Assert.Equal("<AMENDREGION />", endRegion.Aml);
        }
    }
}
