/*
 * Declares loading tasks from a URI or from AML text, decrypting AML, and parsing loose step AML;
 * every call takes a plugin coordinator.
 */
using System;
using System.Collections.Generic;

namespace AutoMate.Tasks.Serializers
{
    public interface ITaskReader : IDisposable
    {
        void DecryptAML(Task task, string Password, IPluginCoordinator pc);

        Task Read(Uri uri, IPluginCoordinator pc, bool ForRuntime = false);

        Task ReadRuntime(Uri uri, IPluginCoordinator pc);

        Task Deserialize(string AML, IPluginCoordinator pc);

        List<IStep> Read(string stepsAML, IPluginCoordinator pc);
    }
}
