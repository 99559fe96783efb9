/*
 * Declares a single hook for handing an action to a dispatcher to run.
 */
using System;

namespace AutoMate.Tasks
{
    public interface IDispatcher
    {
        void Invoke(Action action);
    }
}
