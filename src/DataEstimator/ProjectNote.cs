/*
 * Declares an empty internal ProjectNote class with no members or behavior.
 */
namespace ElvoMex
{
    class ProjectNote
    {
    }
}
