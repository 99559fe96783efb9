/*
 * Describes a block of steps under a parent block that can locate its enclosing Function.
 */
using System.Collections.Generic;

namespace AutoMate.Tasks
{
    public interface IStepBlock
    {
        List<IStep> Steps { get; }
        IStepBlock Parent { get; }
        IStep LastStep { get; }
        int Indentation { get; set; }

        Function GetParentFunction();
    }
}
