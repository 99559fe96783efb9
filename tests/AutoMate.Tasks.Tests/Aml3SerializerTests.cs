using System;
using System.IO;
using System.Linq;
using AutoMate.Constructs.v11;
using AutoMate.Tasks.Serializers;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class Aml3SerializerTests
    {
        static string TempPath(string extension = ".aml")
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public void SavedTaskLoadsBackEqual()
        {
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
            Assert.Contains("encoding=\"utf-8\"", text);
            Assert.DoesNotContain("s3cret-pass", text);

            TaskSerializer.DefaultWriter.Write(loaded);
            Assert.True(TaskSerializer.DefaultReader.Read(new Uri(path), null).Equals(task));
            File.Delete(path);
        }

        internal static Uri SampleUri = new Uri(Path.Combine(AppContext.BaseDirectory, "sample.aml"));

        [Fact]
        public void CopiedStepsPasteBackInBothFormats()
        {
            var pc = new PluginCoordinator(AppContext.BaseDirectory);
            var aml3 = new AML3TaskSerializer();
            var copied = TaskSerializer.DefaultReader.Read(SampleUri, pc).GetMainFunction().Steps;

            var pasted = aml3.Read(aml3.Serialize(copied.Cast<BaseStep>().ToList()), pc);
            Assert.True(pasted.SequenceEqual(copied));

            var legacy = new DefaultTaskSerializer();
            var legacyCopied = legacy.Deserialize(LegacySerializerTests.LegacyTask, pc).GetMainFunction().Steps.Cast<BaseStep>().ToList();
            var legacyPasted = legacy.Read(legacy.Serialize(legacyCopied), pc);
            Assert.Equal(LegacySerializerTests.ExpectedSteps, LegacySerializerTests.Describe(legacyPasted));
        }

        [Fact]
        public void EncryptedFunctionsNeedTheRightPassword()
        {
            var task = new Task();
            var main = task.GetMainFunction();
            main.Steps.Add(new ExecutableStep(main, "<AMVARIABLE NAME=\"a\" VALUE=\"1\" />"));
            TaskSerializer.DefaultWriter.EncryptAML(task, "open sesame");

            var loaded = TaskSerializer.DefaultReader.Deserialize(TaskSerializer.DefaultWriter.Serialize(task), null);
            Assert.True(loaded.AMLIsEncrypted);
            Assert.Empty(loaded.Functions);

            Assert.Throws<TaskSerializerBadPasswordException>(() => TaskSerializer.DefaultReader.DecryptAML(loaded, "open sesame!", null));
            Assert.True(loaded.AMLIsEncrypted);

            TaskSerializer.DefaultReader.DecryptAML(loaded, "open sesame", null);
            Assert.False(loaded.AMLIsEncrypted);
            Assert.True(loaded.GetMainFunction().Equals(main));
        }
    }
}
