/*
 * Checks the task model. A new Task holds one private function named Main, which can be found by
 * name in any case. Function.VerifyParameterOrder rejects a required parameter placed after an
 * optional one. Task.Equals compares managed task properties by content, and each model type
 * paired with an equal copy must also hash alike.
 */
using System.Collections.Generic;
using AutoMate.Constructs.v11;
using Xunit;

namespace AutoMate.Tasks.Tests
{
    public class TaskModelTests
    {
        [Fact]
        public void NewTaskHoldsPrivateMainFoundInAnyCase()
        {
            var task = new Task();

            Assert.Equal(new[] { "Main" }, task.FunctionNames());
            Assert.Equal(AccessLevel.Private, task.GetMainFunction().Accessibility);
            // The lookup ignores case and returns the same object.
            Assert.Same(task.GetMainFunction(), task.GetFunction("mAIN"));
            Assert.Null(task.GetFunction("Other"));
        }

        [Fact]
        public void RequiredParameterAfterOptionalIsOutOfOrder()
        {
            var function = new Function();
            function.Parameters.Add(new FunctionParameter { Name = "first" });
            function.Parameters.Add(new FunctionParameter { Name = "second", IsOptional = true });
            Assert.True(function.VerifyParameterOrder());
            // RequiredParameterCount counts every parameter not marked optional.
            Assert.Equal(1, function.RequiredParameterCount);

            function.Parameters.Add(new FunctionParameter { Name = "third" });
            Assert.False(function.VerifyParameterOrder());
            // The count still reaches 2 when the order check fails, so position does not affect
            // it.
            Assert.Equal(2, function.RequiredParameterCount);
        }

        [Fact]
        public void EqualsTakesManagedPropertiesIntoAccount()
        {
            var task = new Task();
            var other = new Task();
            Assert.True(task.Equals(other));

            var properties = task.CreateManagedTaskProperties();
            // Asking again returns the same object instead of creating a new one.
            Assert.Same(properties, task.CreateManagedTaskProperties());
            // A task with managed properties differs from a task without them.
            Assert.False(task.Equals(other));

            var otherProperties = new ManagedTaskConstruct();
            other.ReplaceManagedTaskProperties(otherProperties);
            // Two empty property sets compare equal even though they are different objects.
            Assert.True(task.Equals(other));

            otherProperties.ErrorStack.Add(new ManagedTaskErrorRecordConstruct { ErrorCode = 5, ErrorText = "failed" });
            Assert.False(task.Equals(other));
            properties.ErrorStack.Add(new ManagedTaskErrorRecordConstruct { ErrorCode = 5, ErrorText = "failed" });
            // Error stacks are compared by content, so an equal record on each side makes the
            // tasks equal again.
            Assert.True(task.Equals(other));

            otherProperties.LogonDomain = "corp";
            Assert.False(task.Equals(other));

            task.RemoveManagedTaskProperties();
            other.RemoveManagedTaskProperties();
            // Removing the properties from both tasks restores equality.
            Assert.True(task.Equals(other));
        }

        [Fact]
        public void EqualModelObjectsHashAlike()
        {
            var pairs = new object[][]
            {
                new object[] { new Task(), new Task() },
                new object[] { new Label { Name = "a" }, new Label { Name = "a" } },
                new object[] { new Variable { Name = "v" }, new Variable { Name = "v" } },
                new object[] { new Function { Name = "F" }, new Function { Name = "F" } },
                new object[] { new FunctionParameter { Name = "p" }, new FunctionParameter { Name = "p" } },
                new object[] { new Attachment("u") { DateAttached = default }, new Attachment("u") { DateAttached = default } },
                new object[] { new ExecutableStep(null, "<A />"), new ExecutableStep(null, "<A />") },
                new object[] { new ExecutableBlock(null, "<A />"), new ExecutableBlock(null, "<A />") },
                new object[] { new Comment { Body = "c" }, new Comment { Body = "c" } },
                new object[] { new Region(null), new Region(null) },
                new object[] { new EndRegion(null, "<AMENDREGION />"), new EndRegion(null, "<AMENDREGION />") },
                new object[] { new ManagedTaskConstruct(), new ManagedTaskConstruct() },
                new object[] { new ManagedTaskErrorRecordConstruct(), new ManagedTaskErrorRecordConstruct() },
            };

            // Each pair must be equal and collapse to one HashSet entry, which needs equal hash
            // codes. The type name labels a failure.
            foreach (var pair in pairs)
            {
                Assert.True(pair[0].Equals(pair[1]), pair[0].GetType().Name);
                Assert.Single(new HashSet<object>(pair));
            }
        }
    }
}
