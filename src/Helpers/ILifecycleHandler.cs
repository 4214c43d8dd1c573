/*
 * Marker interface with no members.
 */
namespace Box.Applications.Synk.Helpers;

public interface ILifecycleHandler
{
}
