/*
 * Defines the abstract base for task serializers, combining the reader and writer contracts with
 * IDisposable, plus one shared AML3TaskSerializer offered as both DefaultReader and DefaultWriter.
 * Write saves a task to its own Uri through WriteAs, and Dispose does nothing unless overridden.
 */
using System;
using System.Collections.Generic;

namespace AutoMate.Tasks.Serializers;

public abstract class TaskSerializer : ITaskReader, IDisposable, ITaskWriter
{
    /// <summary>
    /// Created once, by the static initializer, and shared by every caller of DefaultReader and
    /// DefaultWriter.
    /// </summary>
    private static AML3TaskSerializer _DefaultSerializer = new AML3TaskSerializer();
    public abstract void EncryptAML(Task task, string Password);

    public static ITaskReader DefaultReader
    {
        get { return _DefaultSerializer; }
    }

    public static ITaskWriter DefaultWriter
    {
        get { return _DefaultSerializer; }
    }

    public abstract Task Read(Uri uri, IPluginCoordinator pc, bool ForRuntime = false);

    public abstract Task ReadRuntime(Uri uri, IPluginCoordinator pc);

    public abstract Task Deserialize(string AML, IPluginCoordinator pc);

    public abstract List<IStep> Read(string stepsAML, IPluginCoordinator pc);

    public abstract void DecryptAML(Task task, string Password, IPluginCoordinator pc);

    public abstract string Serialize(List<BaseStep> steps);

    public abstract string Serialize(Task task);

    public virtual void Write(Task task)
    {
        WriteAs(task, task.Uri);
    }

    public abstract void WriteAs(Task task, Uri uri);

    public virtual void Dispose()
    { }
}

/// <summary>
/// Carries the fixed message "Bad password" and no other data.
/// </summary>
public class TaskSerializerBadPasswordException : Exception
{
    public TaskSerializerBadPasswordException() : base("Bad password") { }
}
