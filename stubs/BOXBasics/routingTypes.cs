// Stand-in for the maker's library BOXBasics (not to be had here): the kinds of routing.
using System.Text.Json.Serialization;

namespace BOXBasics.JSONDefinition.JSON_enums;

[JsonConverter(typeof(JsonStringEnumConverter<routingTypes>))]
public enum routingTypes
{
    Digital,
    Print,
    Email,
    Fax
}
