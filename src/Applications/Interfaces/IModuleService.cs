/*
 * Contract for a lifecycle-handled service that imports files, converts assignments, and generates
 * per-channel data files and document reports. Each operation is generic over a subtype of its DTO
 * and returns a ModuleServiceResult of that same type, so callers keep their concrete assignment
 * type.
 */
using System.Text;
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Models.ModuleServiceModels;

namespace Box.Applications.Synk.Applications.Interfaces;

public interface IModuleService : ILifecycleHandler
{
    /// <summary>
    /// Import is the only operation that takes raw content, as an accumulated StringBuilder plus a
    /// file name, instead of an assignment DTO.
    /// </summary>
    Task<ModuleServiceResult<T>> ImportFile<T>(StringBuilder stringBuilder, string fileName) where T : ImportDto;
    Task<ModuleServiceResult<T>> ConvertManual<T>(T assignment) where T : ConvertDto;
    Task<ModuleServiceResult<T>> ConvertFile<T>(T assignment) where T : ConvertDto;
    Task<ModuleServiceResult<T>> GeneratePaperDataFile<T>(T assignment) where T : GeneratePaperDataFileDto;
    Task<ModuleServiceResult<T>> GenerateEmailDataFile<T>(T assignment) where T : GenerateEmailDataFileDto;
    Task<ModuleServiceResult<T>> GenerateFaxDataFile<T>(T assignment) where T : GenerateFaxDataFileDto;
    Task<ModuleServiceResult<T>> GenerateSmsDataFile<T>(T assignment) where T : GenerateSmsDataFileDto;
    Task<ModuleServiceResult<T>> GenerateArchiveDataFile<T>(T assignment) where T : GenerateArchiveDataFileDto;
    Task<ModuleServiceResult<T>> GenerateFtpDataFile<T>(T assignment) where T : GenerateFtpDataFileDto;
    Task<ModuleServiceResult<T>> GenerateExportDataFile<T>(T assignment) where T : GenerateExportDataFileDto;
    Task<ModuleServiceResult<T>> GenerateDocumentReport<T>(T assignment) where T : GenerateDocumentReportDto;
    Task<ModuleServiceResult<T>> FileHandler<T>(T assignment) where T : FileHandlerDto;
}
