/*
 * Lists the kinds of value a task variable can take, from plain variables to datasets, COM objects
 * and JSON.
 */
namespace AutoMate.Tasks
{
    public enum AMVariableType
    {
        Nothing,
        Variable,
        Array,
        StructArray,
        Dataset,
        Defined,
        Structure,
        COMObject,
        AssemblyObject,
        DatasetRow,
        Column,
        Field,
        DatasetProperty,
        JSON_Object
    }
}
