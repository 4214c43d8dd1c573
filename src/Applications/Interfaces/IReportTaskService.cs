/*
 * Contract for a lifecycle-handled service that handles report tasks and generates reports; both
 * operations accept a cancellation token and return a result typed by the assignment.
 */
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Models.ModuleServiceModels;

namespace Box.Applications.Synk.Applications.Interfaces;

public interface IReportTaskService : ILifecycleHandler
{
    Task<ModuleServiceResult<T>> ReportTaskHandler<T>(T assignment, CancellationToken cancellationToken) where T : ReportTaskDto;
    Task<ModuleServiceResult<T>> GenerateReportTask<T>(T assignment, CancellationToken cancellationToken) where T : GenerateReportTaskDto;
}
