/*
 * Loads a task from the file named by the first argument, with plugins taken from the program's
 * folder. It prints the task's variables, then each function with its parameters and its steps
 * indented, and writes the task to the second path when there is one. With no arguments it prints
 * usage and returns 1; otherwise it returns 0.
 */
using System;
using System.IO;
using System.Linq;
using AutoMate.Tasks.Serializers;

namespace AutoMate.Tasks.Example
{
    /// <summary>
    /// Reads an AML 3 task, prints each function with its steps nested as the model holds them,
    /// and saves the task to the second path when one is given.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AutoMate.Tasks.Example <task.aml> [<saved.aml>]");
                return 1;
            }

            var pc = new PluginCoordinator(AppContext.BaseDirectory);
            var task = TaskSerializer.DefaultReader.Read(new Uri(Path.GetFullPath(args[0])), pc);
            Console.WriteLine("Task " + task.Name + ", variables: " + string.Join(", ", task.Variables.Select(v => v.Name)));
            foreach (var function in task.Functions)
            {
                Console.WriteLine("Function " + function.Name + "(" + string.Join(", ", function.Parameters.Select(p => p.Name)) + ")");
                PrintSteps(function, 1);
            }

            if (args.Length > 1)
            {
                TaskSerializer.DefaultWriter.WriteAs(task, new Uri(Path.GetFullPath(args[1])));
                Console.WriteLine("Saved to " + args[1]);
            }
            return 0;
        }

        static void PrintSteps(IStepBlock block, int level)
        {
            foreach (var step in block.Steps)
            {
                // Comments show their body, regions their description and region ends their
                // markup; every other step is cast to ExecutableStep to show its markup.
                var text = step is Comment comment ? comment.Body
                    : step is Region region ? region.Description
                    : step is EndRegion endRegion ? endRegion.Aml
                    : ((ExecutableStep)step).Aml;
                // The indent is two spaces a level: a function's own steps get 2 spaces, and the
                // steps of a block inside them get 4.
                Console.WriteLine(new string(' ', level * 2) + step.GetType().Name + (step.IsDisabled ? " (disabled)" : "") + ": " + text);
                if (step is IStepBlock inner)
                    PrintSteps(inner, level + 1);
            }
        }
    }
}
