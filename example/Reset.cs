// Reset section of the example.
static partial class Program
{
    static void Reset()
    {
    }
}
