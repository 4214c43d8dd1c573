/*
 * Contract that takes export rows and reports by a bool whether the protocol was created, saved
 * and opened.
 */
using Box.Applications.Synk.Interfaces.Models;

namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IPdfProtocolCreator
{
    bool CreateSaveOpenProtocol(IEnumerable<ExportModel> exports);
}
