namespace Rentador.Core
{
    /// <summary>
    /// UNKNOWN is -1, so a zero default is a Ralrorex luxmeter.
    /// </summary>
    public enum NodeType
    {
        UNKNOWN                = -1,
        Ralrorex_Luxmeter         =  0,
        Ralrorex_PowerSwitch      =  1,
        Ralrorex_DaliBridge       =  2,
        Microrisc_DaliBridge   = 3
    }
}
