/*
 * Offers Auto, Number or Text as the way a variable's text is typed.
 */
using AutoMate.Plugins;

namespace AutoMate.Tasks
{
    public enum VariableTextType { Auto, Number, Text }
}
