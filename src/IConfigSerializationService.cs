/*
 * Contract for writing an OptionsConfig asynchronously, either as the config or as a temporary
 * config.
 */
using Obrevik.DataServer.Options;

namespace Obrevik.DataServer
{
    public interface IConfigSerializationService
    {
        Task SerializeConfig(OptionsConfig options);
        Task SerializeTempConfig(OptionsConfig options);
    }
}
