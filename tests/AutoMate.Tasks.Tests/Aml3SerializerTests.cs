/*
 * Checks the task reader and writer end to end. Most tests build a task in memory or as a markup
 * string, pass it through TaskSerializer's default reader or writer, and assert on what comes
 * back. Tests that need plugin actions use a PluginCoordinator on the test output folder; the rest
 * pass null, so the reader must cope without one.
 */
using System;
using System.IO;
using System.Linq;
using AutoMate.Constructs.v11;
using AutoMate.Plugins;
using AutoMate.Tasks.Serializers;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class Aml3SerializerTests
    {
        /// <summary>
        /// A Guid in the N format gives 32 hex digits with no dashes, so each call names a new .aml
        /// file in the temp folder.
        /// </summary>
        static string TempPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".aml");
        }

        [Fact]
        public void SavedTaskLoadsBackEqual()
        {
            // The task is versioned; the VersionId assertion below expects every step's id to come
            // back unchanged.
            var task = new Task() { IsVersioned = true };
            task.Variables.Add(new Variable { Name = "count", DefaultValue = "1", TextType = VariableTextType.Number });
            task.Variables.Add(new Variable { Name = "names", Type = AMVariableType.Array, Accessibility = AccessLevel.Private, XSize = 3 });
            var main = task.GetMainFunction();
            main.Steps.Add(new Comment(main) { Body = "check -- twice", StepIndex = 0 });
            main.Steps.Add(new Label(main, "<AMLABEL LABELNAME=\"start\" />") { Name = "start", StepIndex = 1 });
            main.Steps.Add(new ExecutableStep(main, "<AMVARIABLE NAME=\"count\" VALUE=\"2\" />") { StepIndex = 2, IsDisabled = true, Indentation = 3 });
            var helper = new Function { Name = "Helper", Description = "does little" };
            helper.Parameters.Add(new FunctionParameter { Name = "input" });
            helper.Parameters.Add(new FunctionParameter { Name = "mode", IsOptional = true, DefaultValue = "fast" });
            task.Functions.Add(helper);
            task.Attachments.Add(new Attachment("{att-1}")
            {
                Name = "notes.txt",
                SourceUri = new Uri("file:///tmp/notes.txt"),
                DateAttached = new DateTimeOffset(2026, 12, 1, 10, 30, 5, TimeSpan.Zero),
                Content = new byte[] { 1, 2, 3 }
            });
            var properties = task.CreateManagedTaskProperties();
            properties.OnLogged = RunAsUser.SpecificUser;
            properties.LogonUsername = "runner";
            // This is set so that the file-text check below can show the logon password is not
            // stored as plain text.
            properties.LogonPassword = "s3cret-pass";
            properties.MaxTaskInstances = 2;
            properties.ErrorStack.Add(new ManagedTaskErrorRecordConstruct { ErrorCode = 7, StepNumber = 2, ErrorText = "boom", Result = RunTaskResult_t.Status_Error });
            var path = TempPath();

            TaskSerializer.DefaultWriter.WriteAs(task, new Uri(path));
            var loaded = TaskSerializer.DefaultReader.Read(new Uri(path), null);

            Assert.True(loaded.Equals(task));
            Assert.Equal(main.Steps.Select(s => s.VersionId), loaded.GetMainFunction().Steps.Select(s => s.VersionId));
            Assert.Equal(Path.GetFileName(path), loaded.Name);
            var text = File.ReadAllText(path);
            // The declaration must name utf-8, the encoding that a UTF8StringWriter reports.
            Assert.Contains("encoding=\"utf-8\"", text);
            Assert.DoesNotContain("s3cret-pass", text);

            // Write takes no path, so it must save to the file the task was read from, and reading
            // that file again must still equal the built task.
            TaskSerializer.DefaultWriter.Write(loaded);
            Assert.True(TaskSerializer.DefaultReader.Read(new Uri(path), null).Equals(task));
            File.Delete(path);
        }

        static readonly Uri SampleUri = new Uri(Path.Combine(AppContext.BaseDirectory, "sample.aml"));

        [Fact]
        public void CopiedStepsPasteBackInBothFormats()
        {
            var pc = new PluginCoordinator(AppContext.BaseDirectory);
            var aml3 = new AML3TaskSerializer();
            var copied = TaskSerializer.DefaultReader.Read(SampleUri, pc).GetMainFunction().Steps;

            // Serialize turns a step list into markup and Read turns that markup back into steps,
            // the path of a copy and paste; the result must match the copied steps in order.
            var pasted = aml3.Read(aml3.Serialize(copied.Cast<BaseStep>().ToList()), pc);
            Assert.True(pasted.SequenceEqual(copied));

            var legacy = new DefaultTaskSerializer();
            // The legacy format is checked against the step descriptions that
            // LegacySerializerTests holds, not by step equality.
            var legacyCopied = legacy.Deserialize(LegacySerializerTests.LegacyTask, pc).GetMainFunction().Steps.Cast<BaseStep>().ToList();
            var legacyPasted = legacy.Read(legacy.Serialize(legacyCopied), pc);
            Assert.Equal(LegacySerializerTests.ExpectedSteps, LegacySerializerTests.Describe(legacyPasted));
        }

        [Fact]
        public void RuntimeReadTurnsRegionsIntoComments()
        {
            var pc = new PluginCoordinator(AppContext.BaseDirectory);
            // ReadRuntime is expected to turn the sample's region start and end into comments with
            // fixed bodies, the start's body ending in the region's text, here Sum, while the
            // block between them stays a step.
            var steps = TaskSerializer.DefaultReader.ReadRuntime(SampleUri, pc).GetMainFunction().Steps;

            Assert.Equal("*RUNTIME REGION COMMENT: Sum", Assert.IsType<Comment>(steps[1]).Body);
            Assert.IsType<ExecutableBlock>(steps[2]);
            Assert.Equal("*RUNTIME END REGION COMMENT", Assert.IsType<Comment>(steps[3]).Body);
            Assert.DoesNotContain(steps, s => s is Region);
        }

        [Fact]
        public void FilesThatHoldNoTaskAreTold()
        {
            var path = TempPath();
            // A missing file raises FileNotFoundException, while an empty file reads as a new
            // empty task named after the file.
            Assert.Throws<FileNotFoundException>(() => TaskSerializer.DefaultReader.Read(new Uri(path), null));

            File.WriteAllText(path, "");
            var empty = TaskSerializer.DefaultReader.Read(new Uri(path), null);
            Assert.Equal(Path.GetFileName(path), empty.Name);
            Assert.True(empty.Equals(new Task()));

            // Markup with the root and the functions but no task info fails with a plain Exception
            // and this fixed message, and so does a string that is not markup at all.
            File.WriteAllText(path, "<AutoMateTask><TaskFunctions /></AutoMateTask>");
            var error = Assert.Throws<Exception>(() => TaskSerializer.DefaultReader.Read(new Uri(path), null));
            Assert.Equal("Not a valid task file format.", error.Message);
            Assert.Equal("Not a valid task file format.", Assert.Throws<Exception>(() => TaskSerializer.DefaultReader.Deserialize("not markup", null)).Message);
            File.Delete(path);
        }

        /// <summary>
        /// Wraps the steps in a whole task: the version goes into TaskInfo, the managed properties
        /// name the task Nightly, and the steps go in order into Main.
        /// </summary>
        static string TaskWithSteps(string version, params string[] steps)
        {
            return "<AutoMateTask><TaskInfo><Version TaskVersion=\"" + version + "\" MinVersion=\"0.0.0.0\" /></TaskInfo>"
                + "<ManagedTask><TaskProperties Id=\"7\" Name=\"Nightly\" Path=\"/\" /></ManagedTask>"
                + "<TaskFunctions><TaskFunction Name=\"Main\"><Steps>" + string.Concat(steps) + "</Steps></TaskFunction></TaskFunctions></AutoMateTask>";
        }

        [Fact]
        public void OldErrorAttributesAreMigrated()
        {
            // Each step carries error attributes in an older form, and the expected markup shows
            // the rewrite. A to address and a from address are joined by a semicolon into
            // AM_EMAIL, and three old attributes together become CONTINUE. AM_GOTO wins over
            // AM_BREAKLOOP as GOTOSTEP, a lower-case yes still gives BREAKLOOP, and a goto label
            // turns the error action into GOTOLABEL.
            var task = TaskSerializer.DefaultReader.Deserialize(TaskWithSteps("22.1.0.64",
                "<AMVARIABLE NAME=\"a\" AM_EMAILTO=\"ops@example.com\" AM_EMAILFROM=\"bot@example.com\" />",
                "<AMVARIABLE NAME=\"b\" AM_FAILACTION=\"4\" AM_ONERROR=\"STOP\" AM_GOTO=\"3\" />",
                "<AMVARIABLE NAME=\"c\" AM_GOTO=\"3\" AM_BREAKLOOP=\"YES\" />",
                "<AMVARIABLE NAME=\"d\" AM_BREAKLOOP=\"yes\" />",
                "<AMVARIABLE NAME=\"e\" AM_ONERROR=\"CONTINUE\" AM_GOTOLABEL=\"retry\" />"), null);

            // Read from a string, the task is named by its TaskProperties rather than by a file.
            Assert.Equal("Nightly", task.Name);
            Assert.Equal(new[]
            {
                "<AMVARIABLE NAME=\"a\" AM_EMAIL=\"ops@example.com;bot@example.com\" />",
                "<AMVARIABLE NAME=\"b\" AM_ONERROR=\"CONTINUE\" />",
                "<AMVARIABLE NAME=\"c\" AM_ONERROR=\"GOTOSTEP\" AM_GOTOSTEP=\"3\" />",
                "<AMVARIABLE NAME=\"d\" AM_ONERROR=\"BREAKLOOP\" />",
                "<AMVARIABLE NAME=\"e\" AM_ONERROR=\"GOTOLABEL\" AM_GOTOLABEL=\"retry\" />"
            }, task.GetMainFunction().Steps.Cast<ExecutableStep>().Select(s => s.Aml));
        }

        /// <summary>
        /// A test-only action whose UpgradeAML3 swaps OLDVALUE for NEWVALUE anywhere in a step's
        /// markup, so the result shows whether the reader called it.
        /// </summary>
        [Activity(Type = ActivityType.Executable, BelongsTo = typeof(RenamedAction))]
        public class RenamedActivity : ActivityInfo { }

        public class RenamedAction : ActionInfo
        {
            public RenamedAction()
            {
                Tag = "AMOLDNAME";
                DefaultActivity = new RenamedActivity();
                Activities.Add(DefaultActivity);
            }

            public override string UpgradeAML3(string aml, Version taskVersion)
            {
                return aml.Replace("OLDVALUE", "NEWVALUE");
            }
        }

        class UpgradingCoordinator : PluginCoordinator
        {
            public UpgradingCoordinator() : base(AppContext.BaseDirectory)
            {
                // Adds the test action to the coordinator's map under its type, beside the actions
                // the base constructor loads.
                ActionTypeMap.Add(typeof(RenamedAction), new RenamedAction());
            }
        }

        [Fact]
        public void StepsOfTasksOlderThanTheUpgradeVersionAreUpgraded()
        {
            var pc = new UpgradingCoordinator();
            var step = "<AMOLDNAME OLDVALUE=\"1\" />";

            var older = TaskSerializer.DefaultReader.Deserialize(TaskWithSteps("22.1.0.63", step), pc);
            Assert.Equal("<AMOLDNAME NEWVALUE=\"1\" />", ((ExecutableStep)older.GetMainFunction().Steps[0]).Aml);
            var current = TaskSerializer.DefaultReader.Deserialize(TaskWithSteps("22.1.0.64", step), pc);
            Assert.Equal(step, ((ExecutableStep)current.GetMainFunction().Steps[0]).Aml);
        }

        [Fact]
        public void WithoutCoordinatorIfAndLoopStillNest()
        {
            // With no coordinator, the if, else and loop steps must still nest. The loop and the
            // final variable are Main's two steps, and the loop's first step is the if block with
            // two steps of its own.
            var task = TaskSerializer.DefaultReader.Deserialize(TaskWithSteps("22.1.0.64",
                "<AMLOOP TIMES=\"2\" />", "<AMIF EXPRESSION=\"1\" />", "<AMELSE />", "<AMIF ACTIVITY=\"end\" />",
                "<AMLOOP ACTIVITY=\"end\" />", "<AMVARIABLE NAME=\"after\" />"), null);

            var main = task.GetMainFunction();
            Assert.Equal(2, main.Steps.Count);
            var loop = Assert.IsType<ExecutableBlock>(main.Steps[0]);
            Assert.Equal(2, Assert.IsType<ExecutableBlock>(loop.Steps[0]).Steps.Count);
        }

        [Fact]
        public void EncryptedFunctionsNeedTheRightPassword()
        {
            var task = new Task();
            var main = task.GetMainFunction();
            main.Steps.Add(new ExecutableStep(main, "<AMVARIABLE NAME=\"a\" VALUE=\"1\" />"));
            TaskSerializer.DefaultWriter.EncryptAML(task, "open sesame");

            // Read back, the task is flagged as encrypted and shows no functions until DecryptAML
            // runs.
            var loaded = TaskSerializer.DefaultReader.Deserialize(TaskSerializer.DefaultWriter.Serialize(task), null);
            Assert.True(loaded.AMLIsEncrypted);
            Assert.Empty(loaded.Functions);

            // A password that is off by one character must throw
            // TaskSerializerBadPasswordException and leave the task encrypted.
            Assert.Throws<TaskSerializerBadPasswordException>(() => TaskSerializer.DefaultReader.DecryptAML(loaded, "open sesame!", null));
            Assert.True(loaded.AMLIsEncrypted);

            TaskSerializer.DefaultReader.DecryptAML(loaded, "open sesame", null);
            Assert.False(loaded.AMLIsEncrypted);
            Assert.True(loaded.GetMainFunction().Equals(main));
        }
    }
}
