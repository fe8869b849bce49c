/*
 * Whether an index is enabled or disabled, as lowercase member names.
 */
namespace Obrevik.DataServer.Core
{
    public enum Status
    {
        enabled,
        disabled
    }
}
