/*
 * Roles a gateway can have, with Mixed as the zero default.
 */
namespace Rentador.Core
{
    public enum GatewayType
    {
        Mixed       = 0,
        Luxmeter    = 1,
        PowerSwitch = 2,
        DaliBridge  = 3,
        PushButton  = 4        
    }

}
