/*
 * Checks that the legacy AMTASK format reads into the step model, is written back by
 * DefaultTaskSerializer and reads again with the same steps, variables, attachments and function
 * access. LegacyTask and ExpectedSteps pair a sample task with the step tree it must yield.
 * Describe turns any step tree into one indented line per step, so two trees compare as plain
 * string lists. Each test builds a PluginCoordinator over the test output folder and passes it to
 * every read. The last test writes a task read from AML 3 through the legacy format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AutoMate.Tasks.Serializers;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class LegacySerializerTests
    {
        /// <summary>
        /// The region comment's LENGTH of 4 covers the four lines from the AMIF open tag to its
        /// close tag, so c and d fall outside the region at depth 0. The comment spanning several
        /// lines that holds a tag becomes a disabled step, while the one-line comment stays a
        /// Comment. Both attachment elements share the id {a1}, and ATTACHMENTSIZE 3 matches the
        /// three bytes asserted later.
        /// </summary>
        internal static readonly string LegacyTask = string.Join(Environment.NewLine,
            "<AMTASK>",
            "\t<AMTASKHEAD>",
            "\t\t<TASKINFO TASKVERSION=\"10.0.0.32\" />",
            "\t\t<ATTACHMENTINFO ATTACHMENTID=\"{a1}\" ATTACHMENTPATH=\"/tmp/data.bin\" ATTACHMENTNAME=\"data.bin\" ATTACHMENTDESCRIPTION=\"\" ATTACHMENTDATE=\"46000.5\" />",
            "\t</AMTASKHEAD>",
            "\t<AMTASKVARIABLES>",
            "\t\t<AMTASKVARIABLE NAME=\"count\" DESCRIPTION=\"\" DEFAULT=\"0\" />",
            "\t</AMTASKVARIABLES>",
            "\t<AMFUNCTION NAME=\"Main\" ACCESS=\"private\">",
            "\t\t<!-- AMREGION NAME=\"Check\" COLLAPSE=\"no\" LENGTH=\"4\" -->",
            "\t\t<AMIF EXPRESSION=\"1\">",
            "\t\t\t<AMVARIABLE NAME=\"a\" />",
            "\t\t\t<AMVARIABLE NAME=\"b\" />",
            "\t\t</AMIF>",
            "\t\t<AMVARIABLE NAME=\"c\" />",
            "\t\t<AMVARIABLE NAME=\"d\" />",
            "\t\t<AMLABEL LABELNAME=\"here\" />",
            "\t\t<!--",
            "<AMVARIABLE NAME=\"off\" />",
            "-->",
            "\t\t<!--plain note-->",
            "\t\t<AMVARIABLE NAME=\"e\" />",
            "\t</AMFUNCTION>",
            "\t<ATTACHMENTSSET>",
            "\t\t<MIMEATTACHMENT ATTACHMENTID=\"{a1}\" ATTACHMENTSIZE=\"3\">AQID</MIMEATTACHMENT>",
            "\t</ATTACHMENTSSET>",
            "</AMTASK>");

        /// <summary>
        /// Leading spaces give the depth, so the region holds the AMIF block at depth 1 and its two
        /// variables at depth 2.
        /// </summary>
        internal static readonly string[] ExpectedSteps =
        {
            "Region Check",
            " ExecutableBlock <AMIF EXPRESSION=\"1\">",
            "  ExecutableStep <AMVARIABLE NAME=\"a\" />",
            "  ExecutableStep <AMVARIABLE NAME=\"b\" />",
            "ExecutableStep <AMVARIABLE NAME=\"c\" />",
            "ExecutableStep <AMVARIABLE NAME=\"d\" />",
            "Label here",
            "ExecutableStep disabled <AMVARIABLE NAME=\"off\" />",
            "Comment plain note",
            "ExecutableStep <AMVARIABLE NAME=\"e\" />"
        };

        /// <summary>
        /// One line for each step: its depth, type, state and markup, body or name.
        /// </summary>
        internal static List<string> Describe(IEnumerable<IStep> steps, int depth = 0)
        {
            var lines = new List<string>();
            foreach (var step in steps)
            {
                // The type tests run in order, and ExpectedSteps shows ExecutableBlock lines
                // printing their markup, so a block is caught by the ExecutableStep case. Any step
                // type not listed gets empty text.
                var text = step is Label label ? label.Name
                    : step is ExecutableStep executable ? executable.Aml
                    : step is Comment comment ? comment.Body
                    : step is Region region ? region.Description : "";
                // Each line is the indent, the runtime type name, then " disabled " or one space,
                // then the text, for example "ExecutableStep disabled <AMVARIABLE NAME=\"off\"
                // />".
                lines.Add(new string(' ', depth) + step.GetType().Name + (step.IsDisabled ? " disabled " : " ") + text);
                // A block's children follow it straight away, one level deeper, so the list keeps
                // document order.
                if (step is IStepBlock block)
                    lines.AddRange(Describe(block.Steps, depth + 1));
            }
            return lines;
        }

        [Fact]
        public void LegacyTaskReadsSavesAndReadsAgain()
        {
            var pc = new PluginCoordinator(AppContext.BaseDirectory);
            var serializer = new DefaultTaskSerializer();
            // A fresh name for each run keeps concurrent runs from sharing the file, and the test
            // deletes it at the end.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".aml");
            File.WriteAllText(path, LegacyTask);

            var task = serializer.Read(new Uri(path), pc);
            Assert.Equal(ExpectedSteps, Describe(task.GetMainFunction().Steps));
            Assert.Equal("0", Assert.Single(task.Variables).DefaultValue);
            Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(task.Attachments).Content);

            // Saved where the decimal separator is a comma, read back where it is a dot.
            var culture = CultureInfo.CurrentCulture;
            // German formatting writes decimals with a comma, so the saved ATTACHMENTDATE must not
            // follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var saved = serializer.Serialize(task);
            // The culture is restored before the asserts, so the rest of the test reads under the
            // original culture.
            CultureInfo.CurrentCulture = culture;
            Assert.Contains("ATTACHMENTDATE=\"46000.5\"", saved);
            // The reader also accepts the comma form and yields an attachment equal to the one
            // read from the dot form.
            Assert.True(serializer.Deserialize(LegacyTask.Replace("46000.5", "46000,5"), pc).Attachments[0].Equals(task.Attachments[0]));
            var again = serializer.Deserialize(saved, pc);
            Assert.Equal(ExpectedSteps, Describe(again.GetMainFunction().Steps));
            // Indents compares each step's Indentation, which Describe leaves out.
            Assert.Equal(Indents(task.GetMainFunction().Steps), Indents(again.GetMainFunction().Steps));
            Assert.True(again.Variables[0].Equals(task.Variables[0]));
            Assert.True(again.Attachments[0].Equals(task.Attachments[0]));
            Assert.Equal(AccessLevel.Private, again.GetMainFunction().Accessibility);
            File.Delete(path);
        }

        /// <summary>
        /// Lists Indentation values in the same pre-order as Describe, with each block before its
        /// children.
        /// </summary>
        static IEnumerable<int> Indents(IEnumerable<IStep> steps)
        {
            return steps.SelectMany(step => step is IStepBlock block ? Indents(block.Steps).Prepend(step.Indentation) : new[] { step.Indentation });
        }

        [Fact]
        public void LegacyBlocksKeepEmptyMarkupAndTheirDisabledState()
        {
            var pc = new PluginCoordinator(AppContext.BaseDirectory);
            var serializer = new DefaultTaskSerializer();
            // The first AMIF is self-closing with no children, the AMLOOP is switched off by
            // AM_ENABLED="NO", and the last AMIF sits inside a comment that spans several lines.
            var task = serializer.Deserialize("<AMTASK><AMFUNCTION NAME=\"Main\"><AMIF EXPRESSION=\"1\" />"
                + "<AMLOOP TIMES=\"2\" AM_ENABLED=\"NO\"><AMVARIABLE NAME=\"x\" /></AMLOOP>"
                + "<!--" + Environment.NewLine + "<AMIF EXPRESSION=\"2\" />" + Environment.NewLine + "--></AMFUNCTION></AMTASK>", pc);
            var steps = task.GetMainFunction().Steps;
            Assert.Equal("<AMIF EXPRESSION=\"1\" />", ((ExecutableBlock)steps[0]).Aml);
            Assert.True(steps[1].IsDisabled);
            // The commented-out tag still becomes an ExecutableBlock with its own markup.
            Assert.Equal("<AMIF EXPRESSION=\"2\" />", ((ExecutableBlock)steps[2]).Aml);

            // Flipping the first two flags checks that the writer emits both states rather than
            // echoing the input.
            steps[0].IsDisabled = true;
            steps[1].IsDisabled = false;
            var again = serializer.Deserialize(serializer.Serialize(task), pc).GetMainFunction().Steps;

            Assert.Equal(new[] { true, false, true }, again.Select(step => step.IsDisabled));
            Assert.Equal("ExecutableStep <AMVARIABLE NAME=\"x\" />", Describe(((ExecutableBlock)again[1]).Steps).Single());
        }

        [Fact]
        public void RegionAndSelectCaseFromAml3KeepTheirStepsInLegacyFormat()
        {
            var pc = new PluginCoordinator(AppContext.BaseDirectory);
            // The AML 3 input marks regions and select-case with flat start, case and end tags
            // instead of nesting.
            var task = TaskSerializer.DefaultReader.Deserialize(string.Join(Environment.NewLine,
                "<AutoMateTask><TaskInfo><Version TaskVersion=\"22.1.0.64\" AMLVersion=\"3.0\" /></TaskInfo><TaskFunctions><TaskFunction Name=\"Main\"><Steps>",
                "<AMREGION NAME=\"R\" />",
                "<AMVARIABLE NAME=\"in\" />",
                "<AMENDREGION />",
                "<AMVARIABLE NAME=\"out\" />",
                "<AMSELECTCASE EXPRESSION=\"%x%\" />",
                "<AMCASE EXPRESSION=\"1\" />",
                "<AMVARIABLE NAME=\"a\" />",
                "<AMCASE EXPRESSION=\"2\" />",
                "<AMVARIABLE NAME=\"b\" />",
                "<AMSELECTCASE ACTIVITY=\"end\" />",
                "<AMVARIABLE NAME=\"after\" />",
                "</Steps></TaskFunction></TaskFunctions></AutoMateTask>"), pc);
            // The legacy reader keeps a block's markup as an open tag, where AML 3 closes it.
            var expected = Describe(task.GetMainFunction().Steps).Where(line => !line.Contains("EndRegion")).Select(line => line.Replace(" />", ">"));

            var legacy = new DefaultTaskSerializer();
            var again = legacy.Deserialize(legacy.Serialize(task), pc);

            // Only the expected side drops EndRegion lines, so the legacy round trip must produce
            // none. Both sides swap " />" for ">".
            Assert.Equal(expected, Describe(again.GetMainFunction().Steps).Select(line => line.Replace(" />", ">")));
        }
    }
}
