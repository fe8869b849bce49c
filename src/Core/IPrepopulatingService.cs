/*
 * Contract with a single asynchronous Prepopulate step and no result.
 */
namespace Obrevik.DataServer.Core
{
    public interface IPrepopulatingService
    {
        Task Prepopulate();
    }
}
