/*
 * Saves report JSON under a returned string; Load returns the report or null.
 */
using System.Text.Json;

namespace Obrevik.DataServer.Core
{
    public interface IReportSharingService
    {
        string Save(JsonElement report);
        JsonElement? Load(string hash);
    }
}
