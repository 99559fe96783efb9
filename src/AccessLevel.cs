/*
 * Gives a two-way visibility choice: public or private.
 */
namespace AutoMate.Tasks
{
    public enum AccessLevel
    {
        Public,
        Private
    }
}
