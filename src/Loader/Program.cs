/*
 * Passes the command-line arguments to DoMainNew.Init, which does everything.
 */
namespace Loader
{
    class Program
    {
        static void Main(string[] args)
        {
            new DoMainNew().Init(args);
        }
    }
}
