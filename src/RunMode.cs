/*
 * How the program runs: as an executable or as a service.
 */
namespace Obrevik.DataServer
{
    public enum RunMode
    {
        exe,
        service
    }
}
