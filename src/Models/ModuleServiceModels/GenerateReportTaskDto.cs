/*
 * An empty class: it declares no members and carries no data.
 */
namespace Box.Applications.Synk.Models.ModuleServiceModels;

public class GenerateReportTaskDto
{
}
