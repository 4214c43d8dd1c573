/*
 * Contract for a lifecycle-handled service that calculates costs for an assignment and returns a
 * result typed by that assignment.
 */
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Models.ModuleServiceModels;

namespace Box.Applications.Synk.Applications.Interfaces;

public interface ICostService : ILifecycleHandler
{
    Task<ModuleServiceResult<T>> CalculateCosts<T>(T assignment) where T : CostCalculationDto;
}
