/*
 * Declares a contract for exporting offline engineering data to a file path.
 */
namespace Plugin.Platform.Equipment.Services;

internal interface IOfflineEngineeringExportService
{
    void Export(string filePath);
}
