/*
 * Contract for starting an external program by file name with an argument string.
 */
namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IProcessFacade
{
    void Start(string fileName, string arguments);
}
