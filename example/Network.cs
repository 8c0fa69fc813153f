// Network section of the example.
static partial class Program
{
    static void Network()
    {
    }
}
