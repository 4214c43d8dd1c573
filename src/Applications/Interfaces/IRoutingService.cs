/*
 * Contract for a lifecycle-handled routing service: a general cancellable handler plus one
 * assignment method per delivery channel (paper, email, archive, fax, SMS, FTP, export), each
 * generic over its own DTO and returning a result of that type.
 */
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Models.ModuleServiceModels;

namespace Box.Applications.Synk.Applications.Interfaces;

public interface IRoutingService : ILifecycleHandler
{
    /// <summary>
    /// Only this general handler takes a cancellation token; the per-channel methods do not.
    /// </summary>
    Task<ModuleServiceResult<T>> RoutingHandler<T>(T assignment, CancellationToken cancellationToken) where T : RoutingDto;
    Task<ModuleServiceResult<T>> BoxAssignPaperRouting<T>(T assignment) where T : BoxAssignPaperRoutingDto;
    Task<ModuleServiceResult<T>> BoxAssignEmailRouting<T>(T assignment) where T : BoxAssignEmailRoutingDto;
    Task<ModuleServiceResult<T>> BoxAssignArchiveRouting<T>(T assignment) where T : BoxAssignArchiveRoutingDto;
    Task<ModuleServiceResult<T>> BoxAssignFaxRouting<T>(T assignment) where T : BoxAssignFaxRoutingDto;
    Task<ModuleServiceResult<T>> BoxAssignSmsRouting<T>(T assignment) where T : BoxAssignSmsRoutingDto;
    Task<ModuleServiceResult<T>> BoxAssignFtpRouting<T>(T assignment) where T : BoxAssignFtpRoutingDto;
    Task<ModuleServiceResult<T>> BoxAssignExportRouting<T>(T assignment) where T : BoxAssignExportRoutingDto;
}
