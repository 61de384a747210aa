/*
 * Commands for gateway backup, restore and discovery, node queries, power switch and DALI control,
 * and group switching. Explicit values keep each number fixed if members are reordered.
 */
namespace Rentador.HAL
{
    public enum CommandName
    {
        BACKUP_GATEWAY = 0,
        RESTORE_GATEWAY = 1,
        DISCOVERY_NETWORK_GATEWAY = 2,
        GET_GATEWAY_CHANNEL = 3,
        GET_BONDED_NODES = 4,
        GET_DISCOVERED_NODES = 5,
        GET_LUXMETERS_VALUES = 6,
        GET_HWPID = 7,
        GET_POWERSWITCH_STATE = 8,
        SET_POWERSWITCH_STATE = 9,
        SET_DALIBRIDGE_STATE_ON = 10,
        SET_DALIBRIDGE_STATE_OFF = 11,
        SET_DALIBRIDGE_FADE = 12,
        SET_GROUP_STATE_ON = 13,
        SET_GROUP_STATE_OFF = 14,
        SET_MICRODALI_STATE = 15
    }
}
