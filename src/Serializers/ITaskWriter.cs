/*
 * Declares saving a task in place or to a URI, serializing it to a string, and encrypting its AML.
 */
using System;

namespace AutoMate.Tasks.Serializers
{
    public interface ITaskWriter : IDisposable
    {
        void EncryptAML(Task task, string Password);

        void Write(Task task);

        void WriteAs(Task task, Uri uri);

        string Serialize(Task task);
    }
}
