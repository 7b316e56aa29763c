/*
 * The axes a command can drive. The numeric order is the order of OSRDevice's TCode channel codes.
 */
namespace FunscriptIntegrationService.Connector.Shared
{
    public enum CommandType
    {
        Linear,
        Roll,
        Pitch,
        Twist,
        Sway,
        Surge,
        Vibrate,
        Valve,
        Suction,
    }
}
