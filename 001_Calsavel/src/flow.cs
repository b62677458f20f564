/*
 * Defines the kinds of flow domain and the role each body plays.
 */
using System.Text.Json;

namespace Calsavel
{
    public enum FlowType { ExternalAuto, Internal, ExternalBox }
    public enum BodyRole { Fluid, Solid, Excluded, Porous }
}
