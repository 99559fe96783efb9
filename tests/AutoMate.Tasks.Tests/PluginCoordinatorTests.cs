/*
 * Checks how PluginCoordinator maps AML markup to actions and activities, both when built over a
 * folder and when built with no argument. It also checks that a loop holding if, else and end
 * markers reads from AML 3 into nested blocks and saves back to the same flat tags. The
 * Assert.Same checks show that a coordinator returns the same instance when asked again by type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMate.Plugins;
using AutoMate.Tasks.Serializers;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class PluginCoordinatorTests
    {
        /// <summary>
        /// These are compared as ordered sequences, so both coordinators must list their actions in
        /// this order.
        /// </summary>
        static readonly string[] CoreTags = { "AMIF", "AMLOOP", "AMSELECTCASE", "AMVARIABLE" };

        [Fact]
        public void FolderCoordinatorMapsTheCoreLibrary()
        {
            var folder = AppContext.BaseDirectory;
            var pc = new PluginCoordinator(folder);

            var actions = pc.GetActionInstances().ToList();
            Assert.Equal(CoreTags, actions.Select(a => a.Tag));
            Assert.Same(actions[0], pc.GetActionInstance(actions[0].GetType()));
            // A type that is not an action gives null rather than an error.
            Assert.Null(pc.GetActionInstance(typeof(string)));

            bool found;
            var elseActivity = pc.GetActivityInfo(AmPluginComponent.CreateParam("<AMELSE />"), out found);
            Assert.True(found);
            Assert.Equal("amelse", elseActivity.Id);
            Assert.Same(elseActivity, pc.GetActivityInstance(elseActivity.GetType()));
            Assert.Equal("amcase", pc.GetActivityInfo(AmPluginComponent.CreateParam("<AMCASE />")).Id);
            Assert.Equal("ambreak", pc.GetActivityInfo(AmPluginComponent.CreateParam("<AMBREAK />")).Id);
            // Ids are not always the lowercased tag: AMLOOP without ACTIVITY maps to "loop", while
            // AMELSE maps to "amelse".
            Assert.Equal("loop", pc.GetActivityInfo(AmPluginComponent.CreateParam("<AMLOOP TIMES=\"3\" />")).Id);

            // found tells the two null results apart: an unknown tag gives found false, while a
            // known tag with an unknown ACTIVITY below gives found true.
            Assert.Null(pc.GetActivityInfo(AmPluginComponent.CreateParam("<AMUNKNOWN />"), out found));
            Assert.False(found);
            Assert.Null(pc.GetActivityInfo(AmPluginComponent.CreateParam("<AMIF ACTIVITY=\"nothing\" />"), out found));
            Assert.True(found);

            Assert.Contains("AutoMate.Plugins.Core", pc.GetLibraries());
            // The runtime path is the folder joined with the library name plus ".Runtime.dll".
            Assert.Equal(Path.Combine(folder, "AutoMate.Plugins.Core.Runtime.dll"), pc.GetRuntimeLibraryPath("AutoMate.Plugins.Core"));
        }

        [Fact]
        public void UiFactoryCoordinatorMapsTheSameActions()
        {
            var pc = new PluginCoordinator();

            Assert.Equal(CoreTags, pc.GetActionInstances().Select(a => a.Tag));
            var endIf = pc.GetActivityInfo(AmPluginComponent.CreateParam("<AMIF ACTIVITY=\"end\" />"));
            Assert.Same(endIf, pc.GetActivityInstance(endIf.GetType()));
        }

        [Fact]
        public void LoopHoldingIfElseEndReadsNestedAndSavesBack()
        {
            var stepsAml = new[]
            {
                "<AMLOOP TYPE=\"NUMBERS\" START=\"1\" END=\"3\" RESULTVARIABLE=\"i\" />",
                "<AMIF EXPRESSION=\"%i = 2%\" />",
                "<AMVARIABLE NAME=\"x\" VALUE=\"two\" />",
                "<AMELSE />",
                "<AMVARIABLE NAME=\"x\" VALUE=\"other\" />",
                "<AMIF ACTIVITY=\"end\" />",
                "<AMLOOP ACTIVITY=\"end\" />"
            };
            var aml = "<AutoMateTask><TaskInfo><Version TaskVersion=\"22.1.0.64\" MinVersion=\"0.0.0.0\" /></TaskInfo><TaskFunctions>"
                + "<TaskFunction Name=\"Main\"><Steps>" + string.Concat(stepsAml.Select(s => Environment.NewLine + s))
                + "</Steps></TaskFunction></TaskFunctions></AutoMateTask>";
            var pc = new PluginCoordinator(AppContext.BaseDirectory);

            var task = TaskSerializer.DefaultReader.Deserialize(aml, pc);

            // The loop becomes the only top-level step. Its two children are the if block and the
            // loop's own end marker, which is its LastStep.
            var loop = Assert.IsType<ExecutableBlock>(Assert.Single(task.GetMainFunction().Steps));
            Assert.Equal(2, loop.Steps.Count);
            var ifBlock = Assert.IsType<ExecutableBlock>(loop.Steps[0]);
            // Skip(2).Take(4) is stepsAml[2] to [5]: both assignments, the else and the if's end
            // marker, so else and end stay as steps inside the if block.
            Assert.Equal(stepsAml.Skip(2).Take(4), ifBlock.Steps.Cast<ExecutableStep>().Select(s => s.Aml));
            Assert.Equal(stepsAml[6], ((ExecutableStep)loop.LastStep).Aml);

            var saved = TaskSerializer.DefaultWriter.Serialize(task);
            var reloaded = TaskSerializer.DefaultReader.Deserialize(saved, pc);
            Assert.True(reloaded.Equals(task));
            // Flattening the reread tree in pre-order gives back the seven flat lines exactly.
            Assert.Equal(stepsAml, Flatten(reloaded.GetMainFunction()).Select(s => s.Aml));
        }

        /// <summary>
        /// The foreach casts each step to ExecutableStep, so this works only on blocks that hold
        /// executable steps. A block is yielded before its children.
        /// </summary>
        static IEnumerable<ExecutableStep> Flatten(IStepBlock block)
        {
            foreach (ExecutableStep step in block.Steps)
            {
                yield return step;
                if (step is ExecutableBlock inner)
                    foreach (var innerStep in Flatten(inner))
                        yield return innerStep;
            }
        }
    }
}
