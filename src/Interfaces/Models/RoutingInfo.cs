/*
 * Groups a document id, a routing id, a subtype string and the report's JSON data.
 */
using BOXBasics.JSONDefinition.JSON_datadetail;

namespace Box.Applications.Synk.Interfaces.Models;

public class RoutingInfo
{
    public Guid DocumentId { get; set; }

    public Guid RoutingID { get; set; }

    public string SubType { get; set; }

    public JSON_fulldata JCont { get; set; }
}
