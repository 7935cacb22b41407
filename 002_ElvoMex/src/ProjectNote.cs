namespace ElvoMex
{
    class ProjectNote
    {
    }
}
